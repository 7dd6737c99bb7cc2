/*
 * Tests drive the Haar wavelet module through raw pointers: each test loads a small plain PPM into
 * a newly constructed haarDecomp, then calls its decompose, reconstruct, zoom and write functions
 * and checks the struct's int fields and its three-channel double coefficients. Samples are stored
 * divided by the file's maximum and are written back scaled to 255.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class WaveletTests
{
    // The 4x2 grey picture the keys are tried on, over a maximum of 8.
    static readonly int[] Picture = { 8, 4, 2, 6, 0, 4, 6, 2 };

    // Writes a plain PPM to a new current folder, where 'w' writes too, and loads it through ReadPpm.
    static haarDecomp* Load(string ppm)
    {
        // Each load gets its own temporary folder, so the in.ppm written here and the out.ppm that
        // WritePpm leaves beside it never meet another test's files.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        File.WriteAllText("in.ppm", ppm);
        haarDecomp* s = Module.Construct((haarDecomp*)Module.@new((uint)sizeof(haarDecomp)));
        // Details start unlifted; the write test toggles this later to see the difference.
        Module.SetLiftDetails(s, false);
        Module.ReadPpm(s, (sbyte*)Marshal.StringToHGlobalAnsi("in.ppm"));
        return s;
    }

    /// <summary>
    /// Each grey value goes on all three channels under a maximum of 8, so a value v is stored as
    /// v/8 in every channel.
    /// </summary>
    static haarDecomp* Grey(int width, int height, params int[] values) =>
        Load($"P3\n{width} {height}\n8\n" + string.Join(" ", values.Select(v => $"{v} {v} {v}")));

    // Fields by their byte offsets: 12 stride, 16 total height, 20 height, 24 width, 28 level.
    static int Field(haarDecomp* s, int offset) => *(int*)((byte*)s + offset);

    // Channel c of element i of the coefficients.
    static double Coefficient(haarDecomp* s, int i, int c) => ((double*)Field(s, 4))[i * 3 + c];

    static string[] Written(haarDecomp* s, int width, int height)
    {
        Module.WritePpm(s, width, height);
        return File.ReadAllText("out.ppm").Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void ReadsSizesAndScalesSamplesByTheMaximum()
    {
        haarDecomp* s = Load("P3\n2 1\n4\n0 1 2\n3 4 2\n");
        Assert.Equal(new[] { 2, 1, 1, 2, 0 }, new[] { 12, 16, 20, 24, 28 }.Select(o => Field(s, o)));
        // Samples are divided by the maximum of 4, so 3 becomes .75 and 4 becomes 1.
        Assert.Equal(new[] { 0, .25, .5, .75, 1, .5 }, Enumerable.Range(0, 6).Select(i => Coefficient(s, i / 3, i % 3)));
    }

    [Fact]
    public void PlusGivesAveragesAndDetailsAndMinusUndoesIt()
    {
        haarDecomp* s = Grey(4, 2, Picture);
        Assert.True(Module.DecomposeLevel(s));
        // The first 2x2 block 8,4,0,4 averages to 4, stored as .5, and the block 2,6,6,2 also
        // gives .5; these two averages lead the top row and details fill the rest.
        double[] expected = { .5, .5, 0, 0, .25, 0, .25, -.25 };
        for (int c = 0; c < 3; c++)
        {
            Assert.Equal(expected, Enumerable.Range(0, 8).Select(i => Coefficient(s, i, c)));
        }
        Assert.Equal(new[] { 2, 1, 1 }, new[] { 24, 20, 28 }.Select(o => Field(s, o)));
        // The 2x1 average band is not split again, and after rebuilding, level 0 is not rebuilt
        // further.
        Assert.False(Module.DecomposeLevel(s));
        Assert.True(Module.ReconstructLevel(s));
        Assert.Equal(Picture.Select(v => v / 8.0), Enumerable.Range(0, 8).Select(i => Coefficient(s, i, 1)));
        Assert.False(Module.ReconstructLevel(s));
    }

    [Fact]
    public void DecomposeAllThenRebuildAllGivesThePictureBack()
    {
        int[] values = { 1, 5, 3, 7, 2, 8, 0, 4, 6, 6, 1, 3, 8, 2, 5, 0 };
        haarDecomp* s = Grey(4, 4, values);
        // Two levels take the 4x4 down to a single average, and rebuilding both gives every sample
        // back exactly.
        Module.DecomposeFully(s);
        Assert.Equal(2, Field(s, 28));
        Module.ReconstructFully(s);
        Assert.Equal(0, Field(s, 28));
        Assert.Equal(values.Select(v => v / 8.0), Enumerable.Range(0, 16).Select(i => Coefficient(s, i, 2)));
    }

    [Fact]
    public void WriteSavesWhatTheWindowShows()
    {
        haarDecomp* s = Grey(4, 2, Picture);
        string[] whole = Written(s, 8, 4);
        Assert.Equal(new[] { "P3", "8", "4", "255" }, whole.Take(4));
        string[] shown = { "255", "128", "64", "191", "0", "128", "191", "64" };
        for (int i = 0; i < 32; i++)
        {
            // The 8x4 window doubles each picture pixel both ways: pixel i comes from picture row
            // i/16 and column i%8/2, and its red value is checked; 6/8 of 255 is 191.25, written
            // as 191.
            Assert.Equal(shown[i / 16 * 4 + i % 8 / 2], whole[4 + i * 3]);
        }
        Module.DecomposeLevel(s);
        // The last detail, -.25, is written as 0.
        Assert.Equal("0", Written(s, 4, 2)[4 + 7 * 3]);
        Module.ToggleZoom(s);
        // Zoom shows only the two averages of .5, each as 128 on all channels.
        Assert.Equal(Enumerable.Repeat("128", 6), Written(s, 2, 1).Skip(4));
        Module.ToggleZoom(s);
        Module.ToggleLiftDetails(s);
        // Lifted details are shifted up by .5: 0 gives 128, .25 gives .75 and so 191, and -.25
        // gives .25 and so 64, while the average at pixel 0 stays 128.
        Assert.Equal(new[] { "128", "128", "191", "64" }, new[] { 0, 2, 4, 7 }.Select(i => Written(s, 4, 2)[4 + i * 3]));
    }

    [Fact]
    public void MainWithoutAReadablePictureReturnsOne()
    {
        // Both an unreadable path and no argument at all end with exit code 1.
        Assert.Equal(1, Module.Main(new[] { "/nonexistent/picture.ppm" }));
        Assert.Equal(1, Module.Main(new string[0]));
    }
}
