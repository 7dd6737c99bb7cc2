/*
 * Loads a plain PPM picture into three interleaved double channels and lets the user step a
 * two-dimensional Haar transform forward and back on it in a GLUT window. The haarDecomp block is
 * the shared state, and it is reached through raw byte offsets. ReadPpm fills it, DecomposeLevel
 * and ReconstructLevel rewrite the coefficient array in place and move the averages size and
 * level, and ShownElement turns it into colours for both Draw and WritePpm. Main must load the
 * picture before GLUT starts, because the window takes the picture's size. After that, control
 * runs only through the keyboard, reshape and display callbacks, and every key press ends in a
 * redraw.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

unsafe static partial class Module
{
    #region P/Invoke

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", EntryPoint = "_mainCRTStartup")]
    public static extern uint _mainCRTStartup();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutInitWindowPosition(int x, int y);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutInitWindowSize(int width, int height);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutInitDisplayMode(uint mode);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutMainLoop();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutInit(int* argc, sbyte** argv);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern int glutCreateWindow(sbyte* title);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutDisplayFunc(DisplayCallback callback);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutReshapeFunc(ReshapeCallback callback);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutKeyboardFunc(KeyboardCallback callback);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutMouseFunc(MouseCallback callback);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutMotionFunc(MotionCallback callback);

    /// <summary>
    /// These signatures match the parameters GLUT passes to the handlers registered through the
    /// glut*Func imports above.
    /// </summary>
    public delegate void DisplayCallback();
    public delegate void ReshapeCallback(int width, int height);
    public delegate void KeyboardCallback(byte key, int x, int y);
    public delegate void MouseCallback(int button, int state, int x, int y);
    public delegate void MotionCallback(int x, int y);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glViewport(int x, int y, int width, int height);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glMatrixMode(uint mode);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glLoadIdentity();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    public static extern void exit(int status);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutPostRedisplay();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("glut32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glutSwapBuffers();

    [SuppressUnmanagedCodeSecurity]
    [SpecialName]
    [DllImport("msvcirt", EntryPoint = "ofstream_constructor")]
    public static extern ofstream* OfstreamConstructor(ofstream* self, sbyte* name, int mode, int prot, int flags);

    [SuppressUnmanagedCodeSecurity]
    [SpecialName]
    [DllImport("msvcirt", EntryPoint = "ifstream_constructor")]
    public static extern ifstream* IfstreamConstructor(ifstream* self, sbyte* name, int mode, int prot, int flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "ios_destructor")]
    public static extern void IosDestructor(ios* stream);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "ifstream_destructor")]
    public static extern void IfstreamDestructor(ifstream* stream);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "ofstream_destructor")]
    public static extern void OfstreamDestructor(ofstream* stream);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glClear(uint mask);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glBegin(uint mode);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glColor3f(float red, float green, float blue);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glVertex2f(float x, float y);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("opengl32", CallingConvention = CallingConvention.Winapi)]
    public static extern void glEnd();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "write_byte")]
    public static extern ostream* Write(ostream* stream, byte value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "flush_stream")]
    public static extern ostream* FlushStream(ostream* stream);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "write_int")]
    public static extern ostream* Write(ostream* stream, int value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "write_text")]
    public static extern ostream* Write(ostream* stream, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "read_text")]
    public static extern istream* Read(istream* stream, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "read_double")]
    public static extern istream* Read(istream* stream, double* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "read_int")]
    public static extern istream* Read(istream* stream, int* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    public static extern void* malloc(uint size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "delete")]
    public static extern void @delete(void* pointer);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcirt", EntryPoint = "new")]
    public static extern void* @new(uint size);

    #endregion

    /// <summary>
    /// These are byte offsets into haarDecomp. Width and Height hold the current averages block,
    /// which is halved at each decomposition level. Stride and TotalHeight keep the full picture
    /// size, so a row always starts at row * Stride elements. The three buffer fields hold
    /// addresses as 4-byte ints.
    /// </summary>
    private const int ImageDataOffset = 0;
    private const int CoefficientsOffset = 4;
    private const int WorkBufferOffset = 8;
    private const int StrideOffset = 12;
    private const int TotalHeightOffset = 16;
    private const int HeightOffset = 20;
    private const int WidthOffset = 24;
    private const int LevelOffset = 28;
    private const int LiftDetailsOffset = 32;
    private const int ZoomOffset = 33;

    /// <summary>
    /// This is the one decomposition every callback works on. resX and resY hold the last window
    /// size reported to OnReshape.
    /// </summary>
    private static haarDecomp* hd;
    private static int resX;
    private static int resY;
    // Held here so the callbacks live as long as the window.
    private static readonly DisplayCallback display = OnDisplay;
    private static readonly ReshapeCallback reshape = OnReshape;
    private static readonly KeyboardCallback keyboard = OnKeyboard;
    private static readonly MouseCallback mouse = OnMouse;
    private static readonly MotionCallback motion = OnMotion;

    public static unsafe istream* Read(istream* stream, byte* line) {
        return Read(stream, (sbyte*)line);
    }
    [SpecialName]
    public static unsafe ostream* Write(ostream* os, sbyte c) {
        return Write(os, (byte)c);
    }
    public static unsafe ostream* flush(ostream* stream) {
        return FlushStream(stream);
    }
    public static unsafe ostream* endl(ostream* stream) {
        // Writes a newline and then flushes, returning the stream so calls can chain.
        return FlushStream(Write(stream, (byte)'\n'));
    }
    [SpecialName]
    public static unsafe haarDecomp* Construct(haarDecomp* decomp) {
        // Zeroes the buffer addresses and the sizes, and a Stride of 0 is what Main reads as no
        // picture loaded. The work buffer address and the lift flag are left as they were, which
        // is why Main sets the flag right after.
        byte* fields = (byte*)decomp;
        *(bool*)(fields + ZoomOffset) = false;
        *(int*)(fields + ImageDataOffset) = 0;
        *(int*)(fields + CoefficientsOffset) = 0;
        *(int*)(fields + WidthOffset) = 0;
        *(int*)(fields + HeightOffset) = 0;
        *(int*)(fields + StrideOffset) = 0;
        *(int*)(fields + TotalHeightOffset) = 0;
        *(int*)(fields + LevelOffset) = 0;
        return decomp;
    }
    public static unsafe void Destruct(haarDecomp* decomp) {
        // The addresses are read back from their 4-byte fields. The null checks let this run on a
        // block whose picture was never read.
        void* imageData = (void*)*(int*)((byte*)decomp + ImageDataOffset);
        if (imageData != null)
        {
            @delete(imageData);
        }
        void* coefficients = (void*)*(int*)((byte*)decomp + CoefficientsOffset);
        if (coefficients != null)
        {
            @delete(coefficients);
        }
    }
    public static unsafe void SetLiftDetails(haarDecomp* decomp, [MarshalAs(UnmanagedType.U1)] bool enabled) {
        *(bool*)((byte*)decomp + LiftDetailsOffset) = enabled;
    }
    public static unsafe void ToggleLiftDetails(haarDecomp* decomp) {
        SetLiftDetails(decomp, !*(bool*)((byte*)decomp + LiftDetailsOffset));
    }
    public static unsafe void ReconstructLine(haarDecomp* decomp, int coefficients, int workBuffer, int count, int step) {
        // Inverse step on one line: averages in the first half, details in the second, and each
        // pair comes back as average + detail, average - detail. One channel at a time, copied
        // into the work buffer first.
        int half = count / 2;
        // coefficients and workBuffer are raw addresses. Each element is three doubles (24 bytes),
        // so entry i of the line sits i * step * 3 doubles past its channel. The float copy uses i
        // * step, which gives a column pass with step = stride that column's own slots in the work
        // buffer.
        float* work = (float*)workBuffer;
        for (int channel = 0; channel < 3; channel++)
        {
            double* line = (double*)coefficients + channel;
            for (int i = 0; i < count; i++)
            {
                work[i * step] = (float)line[i * step * 3];
            }
            for (int i = 0; i < half; i++)
            {
                // The copy into work is needed because writes at 2i and 2i+1 would otherwise
                // overwrite entries still to be read. Example: average 0.6 at i and detail 0.2 at
                // half + i come back as 0.8 at 2i and 0.4 at 2i+1.
                line[2 * i * step * 3] = work[i * step] + work[(half + i) * step];
                line[(2 * i + 1) * step * 3] = work[i * step] - work[(half + i) * step];
            }
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool ReconstructLevel(haarDecomp* decomp) {
        byte* fields = (byte*)decomp;
        int* level = (int*)(fields + LevelOffset);
        // Level counts the decompositions done. At 0 the array is the plain picture, so this
        // returns false and ReconstructFully stops.
        if (*level >= 1)
        {
            int* width = (int*)(fields + WidthOffset);
            int* height = (int*)(fields + HeightOffset);
            int* stride = (int*)(fields + StrideOffset);
            int* coefficients = (int*)(fields + CoefficientsOffset);
            int* workBuffer = (int*)(fields + WorkBufferOffset);
            *width = *width * 2;
            *height = *height * 2;
            // Width and height are doubled first so both passes cover the block being restored; a
            // 3x2 averages block at level 1 is worked on as 6x4. Columns are restored first,
            // undoing the column pass DecomposeLevel ran last. column * 24 moves one element
            // across, and column * 4 moves one float.
            for (int column = 0; column < *width; column++)
            {
                ReconstructLine(decomp, *coefficients + column * 24, *workBuffer + column * 4, *height, *stride);
            }
            for (int row = 0; row < *height; row++)
            {
                // start is the element index of the row's first entry, scaled by 24 for
                // coefficient bytes and by 4 for work floats.
                int start = *stride * row;
                ReconstructLine(decomp, start * 24 + *coefficients, start * 4 + *workBuffer, *width, 1);
            }
            *level = *level - 1;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Undoes levels until the level count reaches 0. The coefficients then hold the read picture,
    /// up to the float rounding of the work copy.
    /// </summary>
    public static unsafe void ReconstructFully(haarDecomp* decomp) {
        while (ReconstructLevel(decomp)) ;
    }
    public static unsafe void DecomposeLine(haarDecomp* decomp, int coefficients, int workBuffer, int count, int step) {
        // Forward step on one line, laid out as in ReconstructLine: each pair (a, b) becomes
        // (a + b) / 2 in the first half and (a - b) / 2 in the second.
        int half = count / 2;
        float* work = (float*)workBuffer;
        for (int channel = 0; channel < 3; channel++)
        {
            double* line = (double*)coefficients + channel;
            for (int i = 0; i < count; i++)
            {
                work[i * step] = (float)line[i * step * 3];
            }
            for (int i = 0; i < half; i++)
            {
                // Example: a = 0.8 and b = 0.4 become 0.6 in the first half and 0.2 in the second.
                // Dividing by 2 keeps each average a plain mean, inside the 0..1 range of the
                // samples.
                line[i * step * 3] = (work[2 * i * step] + work[(2 * i + 1) * step]) / 2;
                line[(half + i) * step * 3] = (work[2 * i * step] - work[(2 * i + 1) * step]) / 2;
            }
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool DecomposeLevel(haarDecomp* decomp) {
        byte* fields = (byte*)decomp;
        int* width = (int*)(fields + WidthOffset);
        int* height = (int*)(fields + HeightOffset);
        // A block is split only when both sides are even and above 1. A 6x4 picture gives 3x2 at
        // level 1 on '+', and further presses do nothing because 3 is odd.
        if (*width > 1 && *height > 1 && *width % 2 == 0 && *height % 2 == 0)
        {
            int* stride = (int*)(fields + StrideOffset);
            int* coefficients = (int*)(fields + CoefficientsOffset);
            int* workBuffer = (int*)(fields + WorkBufferOffset);
            for (int row = 0; row < *height; row++)
            {
                // The mirror of ReconstructLevel: rows first, then columns.
                int start = *stride * row;
                DecomposeLine(decomp, start * 24 + *coefficients, start * 4 + *workBuffer, *width, 1);
            }
            for (int column = 0; column < *width; column++)
            {
                DecomposeLine(decomp, *coefficients + column * 24, *workBuffer + column * 4, *height, *stride);
            }
            *width = *width / 2;
            *height = *height / 2;
            *(int*)(fields + LevelOffset) += 1;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Splits until DecomposeLevel refuses. A 256x256 picture ends at one 1x1 average after eight
    /// levels.
    /// </summary>
    public static unsafe void DecomposeFully(haarDecomp* decomp) {
        while (DecomposeLevel(decomp)) ;
    }
    public static unsafe void ToggleZoom(haarDecomp* decomp) {
        // While zoomed, only the current averages fill the window.
        bool* zoom = (bool*)((byte*)decomp + ZoomOffset);
        *zoom = !*zoom;
    }
    public static unsafe void Draw(haarDecomp* decomp) {
        // One GL_QUADS (7) quad a shown element, over -1..1 with row 0 at the top.
        int* size = stackalloc int[2];
        float* colour = stackalloc float[3];
        // This first call only fills size, so the loops know the shown grid before any colour is
        // read.
        ShownElement(decomp, 0, 0, size, colour);
        glBegin(7);
        for (int row = 0; row < size[1]; row++)
        {
            for (int column = 0; column < size[0]; column++)
            {
                ShownElement(decomp, column, row, size, colour);
                glColor3f(colour[0], colour[1], colour[2]);
                // Example: with size[0] = 4, column 1 spans x from -0.5 to 0. With size[1] = 2,
                // row 0 spans y from 1 down to 0.
                float left = column * 2f / size[0] - 1;
                float right = (column + 1) * 2f / size[0] - 1;
                float top = 1 - row * 2f / size[1];
                float bottom = 1 - (row + 1) * 2f / size[1];
                glVertex2f(left, top);
                glVertex2f(right, top);
                glVertex2f(right, bottom);
                glVertex2f(left, bottom);
            }
        }
        glEnd();
    }
    public static unsafe void ReadPpm(haarDecomp* decomp, sbyte* fileName) {
        // Reads a plain PPM (P3, no comment lines): the magic word, width, height and maximum, then
        // the samples, divided by the maximum. Image data and coefficients take 24 bytes an
        // element, the work buffer 4.
        ifstream file;
        byte* magic = stackalloc byte[256];
        int width = 0;
        int height = 0;
        int maximum = 0;
        istream* stream = (istream*)IfstreamConstructor(&file, fileName, 1, 0, 0);
        Read(stream, magic);
        // The reads chain left to right, so width, height and maximum are taken in file order.
        Read(Read(Read(stream, &width), &height), &maximum);
        int count = width * height;
        double* imageData = (double*)@new((uint)count * 24);
        double* coefficients = (double*)@new((uint)count * 24);
        // Samples arrive as R, G, B for each element, matching the interleaved layout. With a
        // maximum of 255, a sample of 51 becomes 0.2. The coefficients start as a copy, so level 0
        // shows the picture itself.
        for (int i = 0; i < count * 3; i++)
        {
            Read(stream, imageData + i);
            imageData[i] = imageData[i] / maximum;
            coefficients[i] = imageData[i];
        }
        // Width and Height start at the full size, the same as Stride and TotalHeight, because
        // nothing is decomposed yet.
        byte* fields = (byte*)decomp;
        *(int*)(fields + ImageDataOffset) = (int)imageData;
        *(int*)(fields + CoefficientsOffset) = (int)coefficients;
        *(int*)(fields + WorkBufferOffset) = (int)@new((uint)count * 4);
        *(int*)(fields + StrideOffset) = width;
        *(int*)(fields + TotalHeightOffset) = height;
        *(int*)(fields + HeightOffset) = height;
        *(int*)(fields + WidthOffset) = width;
        *(int*)(fields + LevelOffset) = 0;
        DestroyIfstream(&file);
    }
    public static unsafe void DestroyIfstream(ifstream* file) {
        // The stream sits 12 bytes into the object (8 in DestroyOfstream), so the pointer is moved there before
        // both calls.
        ifstream* stream = (ifstream*)((byte*)file + 12);
        IfstreamDestructor(stream);
        IosDestructor((ios*)stream);
    }
    public static unsafe void WritePpm(haarDecomp* decomp, int width, int height) {
        // Writes what the window shows to out.ppm as a plain PPM, at width x height, nearest
        // element, each channel clamped and scaled to 0..255.
        ofstream file;
        int* size = stackalloc int[2];
        float* colour = stackalloc float[3];
        // As in Draw, this first call is made only to learn the shown size.
        ShownElement(decomp, 0, 0, size, colour);
        fixed (byte* name = "out.ppm"u8, magic = "P3"u8)
        {
            ostream* stream = (ostream*)OfstreamConstructor(&file, (sbyte*)name, 2, 0, 0);
            endl(Write(stream, (sbyte*)magic));
            endl(Write(Write(Write(stream, width), (byte)' '), height));
            endl(Write(stream, 255));
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // This picks the nearest element by integer scaling. Writing 512 pixels across
                    // 256 shown elements maps x = 3 to element 3 * 256 / 512 = 1.
                    ShownElement(decomp, x * size[0] / width, y * size[1] / height, size, colour);
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // A channel of 0.5 gives 0.5 * 255 + 0.5 = 128 after truncation. Values
                        // pushed past 0..1 by details or lifting are clamped first.
                        Write(Write(stream, (int)(Math.Clamp(colour[channel], 0f, 1f) * 255 + 0.5f)), (byte)' ');
                    }
                }
                endl(stream);
            }
        }
        DestroyOfstream(&file);
    }
    public static unsafe void DestroyOfstream(ofstream* file) {
        ofstream* stream = (ofstream*)((byte*)file + 8);
        OfstreamDestructor(stream);
        IosDestructor((ios*)stream);
    }
    public static unsafe void ShownElement(haarDecomp* decomp, int column, int row, int* size, float* colour) {
        // Shared by Draw and WritePpm. The shown size: the current averages while zoomed, else the
        // whole array. The colour of element (column, row): while details are lifted, 0.5 is added
        // outside the averages, so signed details show around mid grey.
        byte* fields = (byte*)decomp;
        int width = *(int*)(fields + WidthOffset);
        int height = *(int*)(fields + HeightOffset);
        int stride = *(int*)(fields + StrideOffset);
        bool zoom = *(bool*)(fields + ZoomOffset);
        size[0] = zoom ? width : stride;
        size[1] = zoom ? height : *(int*)(fields + TotalHeightOffset);
        // The element is always addressed in the full array as row * stride + column. While
        // zoomed, column and row stay inside the averages block at the top left.
        double* element = (double*)*(int*)(fields + CoefficientsOffset) + (row * stride + column) * 3;
        // Lifting applies only outside that block, that is, to the detail coefficients. The
        // averages keep their own values.
        bool lifted = *(bool*)(fields + LiftDetailsOffset) && (column >= width || row >= height);
        for (int channel = 0; channel < 3; channel++)
        {
            colour[channel] = (float)(element[channel] + (lifted ? 0.5 : 0));
        }
    }
    /// <summary>
    /// Clears, draws the shown grid, then swaps, because Main asks for a double-buffered window.
    /// </summary>
    public static unsafe void OnDisplay() {
        glClear(0x4000);
        Draw(hd);
        glutSwapBuffers();
    }
    public static void OnMouse(int button, int state, int x, int y) {
    }
    public static void OnMotion(int x, int y) {
    }
    public static unsafe void OnKeyboard(byte key, int x, int y) {
        // Each recognised key acts on hd once. A '+' or '-' that cannot step changes nothing,
        // because its bool result is dropped. Every other key falls through to the redraw.
        switch (key)
        {
            case 27:     /* Esc */
                exit(0);
                break;
            case 43:     /* '+' */
                DecomposeLevel(hd);
                break;
            case 45:     /* '-' */
                ReconstructLevel(hd);
                break;
            case 99:     /* 'c' */
                ToggleLiftDetails(hd);
                break;
            case 100:    /* 'd' */
                DecomposeFully(hd);
                break;
            case 114:    /* 'r' */
                ReconstructFully(hd);
                break;
            case 119:    /* 'w' */
                // Uses the size last stored by OnReshape, so it matches the current window.
                WritePpm(hd, resX, resY);
                break;
            case 122:    /* 'z' */
                ToggleZoom(hd);
                break;
        }
        glutPostRedisplay();
    }
    public static void OnReshape(int width, int height) {
        // Stores the size for 'w', maps the viewport to the whole window and resets both matrices
        // to identity. This makes Draw's -1..1 coordinates fill the window whatever its shape.
        resX = width;
        resY = height;
        glViewport(0, 0, width, height);
        glMatrixMode(0x1701);
        glLoadIdentity();
        glMatrixMode(0x1700);
        glLoadIdentity();
        glutPostRedisplay();
    }
    public static unsafe int Main(string[] args) {
        // The block comes from @new and is zeroed by Construct before anything reads it.
        hd = Construct((haarDecomp*)@new((uint)sizeof(haarDecomp)));
        SetLiftDetails(hd, false);
        // The ANSI copy of the first argument serves as the file name, as GLUT's argv[0] and as
        // the window title.
        sbyte* name = args.Length > 0 ? (sbyte*)Marshal.StringToHGlobalAnsi(args[0]) : null;
        if (name != null)
        {
            ReadPpm(hd, name);
        }
        // Stride stays 0 when no argument was given, because Construct zeroed it. A file read with
        // width 0 is refused the same way.
        int width = *(int*)((byte*)hd + StrideOffset);
        if (width == 0)
        {
            Console.Error.WriteLine("usage: wavelet picture.ppm (a plain PPM, P3, that can be read)");
            return 1;
        }
        // GLUT_DOUBLE | GLUT_RGB, as OnDisplay swaps buffers; the window takes the picture's size.
        int argc = 1;
        // argv ends with null, as C argument arrays do. glutInit receives argc by address and may
        // change it.
        sbyte** argv = stackalloc sbyte*[] { name, null };
        glutInit(&argc, argv);
        glutInitDisplayMode(2);
        glutInitWindowSize(width, *(int*)((byte*)hd + TotalHeightOffset));
        glutInitWindowPosition(100, 100);
        glutCreateWindow(name);
        glutDisplayFunc(display);
        glutReshapeFunc(reshape);
        glutKeyboardFunc(keyboard);
        glutMouseFunc(mouse);
        glutMotionFunc(motion);
        // In usual GLUT use this call does not return, so the program ends through exit when Esc
        // is pressed.
        glutMainLoop();
        return 0;
    }
}

// Eight 4-byte fields, the two flag bytes and padding, at the offsets Module names.
[StructLayout(LayoutKind.Sequential, Size = 36)]
struct haarDecomp { }

// The C++ runtime's streams, opaque here: the stand-in keeps its state in the first 20 bytes.
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct ifstream { }
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct ofstream { }
/// <summary>
/// ios, istream and ostream appear only as pointer types for the runtime's stream objects and have
/// no fields of their own.
/// </summary>
struct ios { }
struct istream { }
struct ostream { }
