using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

unsafe static partial class Module
{
    #region P/Invoke

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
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
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ofstream* cg(ofstream* self, sbyte* name, int mode, int prot, int flags);

    [SuppressUnmanagedCodeSecurity]
    [SpecialName]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ifstream* cf(ifstream* self, sbyte* name, int mode, int prot, int flags);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void cc(ios* stream);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void cd(ifstream* stream);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void ce(ofstream* stream);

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
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ostream* bc(ostream* stream, byte value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ostream* ca(ostream* stream);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ostream* bc(ostream* stream, int value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern ostream* bc(ostream* stream, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern istream* bb(istream* stream, sbyte* text);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern istream* cb(istream* stream, double* value);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern istream* cb(istream* stream, int* value);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    public static extern void* malloc(uint size);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void @delete(void* pointer);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void* @new(uint size);

    #endregion

    /// <summary>
    /// Byte offsets into a haarDecomp. Pointer fields are read and written as 4-byte ints, so this
    /// layout only holds where pointers are 32 bits.
    /// </summary>
    private const int ImageDataOffset = 0;
    private const int CoefficientsOffset = 4;
    private const int WorkBufferOffset = 8;
    private const int StrideOffset = 12;
    private const int TotalHeightOffset = 16;
    private const int HeightOffset = 20;
    private const int WidthOffset = 24;
    private const int LevelOffset = 28;
    /// <summary>
    /// The two flags are single bytes at 32 and 33, after the eight 4-byte fields.
    /// </summary>
    private const int OptionFlagOffset = 32;
    private const int StateFlagOffset = 33;

    public static unsafe istream* bb(istream* s, byte* line) {
        return bb(s, (sbyte*)line);
    }
    [SpecialName]
    public static unsafe ostream* bc(ostream* os, sbyte c) {
        return bc(os, (byte)c);
    }
    public static unsafe ostream* flush(ostream* _outs) {
        return ca(_outs);
    }
    public static unsafe ostream* endl(ostream* _outs) {
        // Writes a newline, then flushes, and returns the stream so calls can be chained.
        ostream* __retval = bc(_outs, (byte)'\n');
        ca(__retval);
        return __retval;
    }
    [SpecialName]
    public static unsafe haarDecomp* bd(haarDecomp* decomp) {
        byte* fields = (byte*)decomp;
        *(bool*)(fields + StateFlagOffset) = false;
        *(int*)(fields + ImageDataOffset) = 0;
        *(int*)(fields + CoefficientsOffset) = 0;
        *(int*)(fields + WidthOffset) = 0;
        *(int*)(fields + HeightOffset) = 0;
        *(int*)(fields + StrideOffset) = 0;
        *(int*)(fields + TotalHeightOffset) = 0;
        *(int*)(fields + LevelOffset) = 0;
        return decomp;
    }
    public static unsafe void be(haarDecomp* s) {
        void* coefficients;
        void* imageData;
        imageData = (void*)*(int*)((byte*)s + ImageDataOffset);
        if (imageData != null)
        {
            @delete(imageData);
        }
        coefficients = (void*)*(int*)((byte*)s + CoefficientsOffset);
        if (coefficients != null)
        {
            @delete(coefficients);
        }
    }
    public static unsafe void bf(haarDecomp* decomp, [MarshalAs(UnmanagedType.U1)] bool enabled) {
        *(bool*)((byte*)decomp + OptionFlagOffset) = enabled;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool bi(haarDecomp* s) {
        byte* fields = (byte*)s;
        int* level = (int*)(fields + LevelOffset);
        if (*level >= 1)
        {
            int* width = (int*)(fields + WidthOffset);
            int* height = (int*)(fields + HeightOffset);
            int* stride = (int*)(fields + StrideOffset);
            int* coefficients = (int*)(fields + CoefficientsOffset);
            int* workBuffer = (int*)(fields + WorkBufferOffset);
            *width = *width * 2;
            *height = *height << 1;
            for (int column = 0; column < *width; column++)
            {
                // Column pass. Coefficient elements are 24 bytes and work buffer elements are 4
                // bytes, so column c starts at c*24 and c*4. It walks height elements, spaced
                // stride elements apart.
                bh(s, *coefficients + column * 24, *workBuffer + column * 4, *height, *stride);
            }
            for (int row = 0; row < *height; row++)
            {
                // Row pass. Row r starts stride*r elements in and walks width contiguous elements
                // (step 1).
                int start = *stride * row;
                bh(s, start * 24 + *coefficients, start * 4 + *workBuffer, *width, 1);
            }
            *level = *level - 1;
            return true;
        }
        return false;
    }
    public static unsafe void bj(haarDecomp* s) {
        while (bi(s)) ;
    }
    public static unsafe void bm(haarDecomp* s) {
        while (bl(s)) ;
    }
    public static unsafe void bq(ifstream* s) {
        // The stream sits 12 bytes into the object (8 in bs), so the pointer is moved there before
        // both calls.
        ifstream* stream = (ifstream*)((byte*)s + 12);
        cd(stream);
        cc((ios*)stream);
    }
    public static unsafe void bs(ofstream* s) {
        ofstream* stream = (ofstream*)((byte*)s + 8);
        ce(stream);
        cc((ios*)stream);
    }
    public static unsafe void bu() {
        // 0x4000 is GL_COLOR_BUFFER_BIT. Only colour is cleared before drawing into the back
        // buffer, which the swap then shows.
        glClear(0x4000);
        bo(hd);
        glutSwapBuffers();
    }
    public static void bv(int button, int state, int x, int y) {
    }
    public static void bw(int x, int y) {
    }
    public static unsafe void bx(byte key, int x, int y) {
        // Any key, including ones not listed, falls through to the redisplay request below. Return
        // values from single steps are ignored, so '-' at level 0 just redraws.
        switch (key)
        {
            case 27:     /* Esc */
                exit(0);
                break;
            case 43:     /* '+' */
                bl(hd);
                break;
            case 45:     /* '-' */
                bi(hd);
                break;
            case 99:     /* 'c' */
                bg(hd);
                break;
            case 100:    /* 'd' */
                bm(hd);
                break;
            case 114:    /* 'r' */
                bj(hd);
                break;
            case 119:    /* 'w' */
                // Uses the size last stored by bz, so it matches the current window.
                br(hd, resX, resY);
                break;
            case 122:    /* 'z' */
                bn(hd);
                break;
        }
        glutPostRedisplay();
    }
    public static void bz(int width, int height) {
        // Kept so the 'w' key can use the window size after a resize.
        resX = width;
        resY = height;
        glViewport(0, 0, width, height);
        // 0x1701 is GL_PROJECTION and 0x1700 is GL_MODELVIEW. Both are reset to identity, so
        // drawing uses coordinates from -1 to 1 across the window. Modelview is left current for
        // the draw code.
        glMatrixMode(0x1701);
        glLoadIdentity();
        glMatrixMode(0x1700);
        glLoadIdentity();
        glutPostRedisplay();
    }
};
