/*
 * Opens a borderless topmost window, creates a Direct3D 11 device and swap chain for it, and times
 * two rendering loops, turning per-frame milliseconds into mean and 1% low FPS. Every COM call
 * goes through Slot, which reads a function pointer from an object's vtable. Bind caches the
 * context and swap-chain methods once, so per-frame code calls plain delegates. The constructor
 * must finish before RunDrawScene or RunShaderScene: it builds the window, adapter, device, render
 * targets, shaders and buffers in that order, and a failure part way through disposes what exists.
 * Each scene hands a frame callback to Loop, and Summarize condenses the samples into a
 * SceneResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Tachyon {
    // A borderless Direct3D 11 window that renders two benchmark scenes.
    //
    //   draw   Forward-lit indexed draws, 40,000 per frame, every one with
    //          its own translation and colour written to a constant buffer.
    //   shader A 200 step distance field raymarch over nine nested tetrahedral
    //          folds, built to stress the multiply rate in the pixel shader.
    //
    // The high performance adapter is requested, and its name is reported.
    public sealed class GpuBench : IDisposable {
        /// <summary>
        /// Indexed draws submitted per frame in the draw scene. It also sizes the per-instance
        /// table: 8 floats each, so 320,000 floats.
        /// </summary>
        const int DrawCalls = 40000;

        // The draw scene. Deliberately plain: lit, fogged, rim highlighted,
        // one draw per instance with a constant buffer rewrite between each.
        const string DrawVs =
        "\ncbuffer Frame : register(b0) { float4x4 vp; float4 eye; };" +
        "\ncbuffer Inst : register(b1) { float4 inst; float4 tint; };" +
        "\nstruct In { float3 pos : POSITION; float3 n : NORMAL; };" +
        "\nstruct Out { float4 p : SV_Position; float3 n : NORMAL; float3 w : WPOS; float3 c : COLOR; };" +
        "\nOut main(In i) {" +
        "\n    Out o;" +
        "\n    float3 w = i.pos * inst.w + inst.xyz;" +
        "\n    o.p = mul(vp, float4(w, 1.0));" +
        "\n    o.n = i.n; o.w = w; o.c = tint.rgb;" +
        "\n    return o;" +
        "\n}";
        /// <summary>
        /// The vertex shader scales the ±1 cube by inst.w, offsets it by inst.xyz and hands the
        /// world position, normal and tint on. The pixel shader needs the same Frame layout because
        /// one buffer is bound at b0 for both stages. Lighting runs from 0.3 ambient to 1.0 and
        /// adds a cubed rim term. Fog multiplies by exp(-0.028·d), so a surface 25 units from the
        /// eye keeps about half its colour.
        /// </summary>
        const string DrawPs =
        "\ncbuffer Frame : register(b0) { float4x4 vp; float4 eye; };" +
        "\nstruct Out { float4 p : SV_Position; float3 n : NORMAL; float3 w : WPOS; float3 c : COLOR; };" +
        "\nfloat4 main(Out i) : SV_Target {" +
        "\n    float3 toEye = eye.xyz - i.w;" +
        "\n    float d = length(toEye);" +
        "\n    float3 v = toEye / d;" +
        "\n    float3 n = normalize(i.n);" +
        "\n    float rim = pow(1.0 - saturate(dot(v, n)), 3.0);" +
        "\n    float lit = 0.3 + 0.7 * saturate(dot(n, normalize(float3(0.3, 0.8, -0.5))));" +
        "\n    float3 c = i.c * lit + rim * float3(0.45, 0.8, 1.0);" +
        "\n    return float4(c * exp(-d * 0.028), 1.0);" +
        "\n}";

        // Shared screen-space pieces: one full-screen triangle and a progress
        // bar along the bottom edge.
        const string FullVs =
        "\nfloat4 main(uint id : SV_VertexID) : SV_Position {" +
        "\n    float2 p = float2((id << 1) & 2, id & 2);" +
        "\n    return float4(p * float2(2, -2) + float2(-1, 1), 0, 1);" +
        "\n}";
        /// <summary>
        /// FullVs turns vertex ids 0, 1, 2 into clip positions (-1,1), (3,1) and (-1,-3), a
        /// triangle covering the whole screen, so a draw of 3 vertices needs no buffers. BarPs
        /// keeps only pixels in the bottom 5 rows whose x is below res.x·progress. At 1920 wide and
        /// progress 0.25, that is x up to 480.
        /// </summary>
        const string BarPs =
        "\ncbuffer Fx : register(b0) { float2 res; float time; float progress; };" +
        "\nfloat4 main(float4 pos : SV_Position) : SV_Target {" +
        "\n    if (pos.y < res.y - 5.0 || pos.x > res.x * progress) discard;" +
        "\n    return float4(0.22, 0.88, 1.0, 1.0);" +
        "\n}";

        // The shader scene, with the progress bar drawn in the same pass.
        const string ShaderPs =
        "\ncbuffer Fx : register(b0) { float2 res; float time; float progress; };" +
        "\nfloat map(float3 p) {" +
        "\n    p.z = fmod(p.z + 4000.0, 6.0) - 3.0;" +
        "\n    float s = 1.0;" +
        "\n    for (int i = 0; i < 9; i++) {" +
        "\n        p = abs(p) - float3(1.05, 0.85, 1.25);" +
        "\n        if (p.x < p.y) p.xy = p.yx;" +
        "\n        if (p.x < p.z) p.xz = p.zx;" +
        "\n        if (p.y < p.z) p.yz = p.zy;" +
        "\n        p = p * 1.45 - float3(0.6, 0.35, 0.0);" +
        "\n        s *= 1.45;" +
        "\n    }" +
        "\n    return (length(p) - 0.9) / s;" +
        "\n}" +
        "\nfloat3 normalAt(float3 p, float e) {" +
        "\n    float2 k = float2(1, -1);" +
        "\n    return normalize(k.xyy * map(p + k.xyy * e) + k.yyx * map(p + k.yyx * e) +" +
        "\n                     k.yxy * map(p + k.yxy * e) + k.xxx * map(p + k.xxx * e));" +
        "\n}" +
        "\nfloat4 main(float4 pos : SV_Position) : SV_Target {" +
        "\n    if (pos.y > res.y - 5.0 && pos.x < res.x * progress) return float4(0.22, 0.88, 1.0, 1.0);" +
        "\n    float2 uv = (pos.xy - 0.5 * res) / res.y;" +
        "\n    uv.y = -uv.y;" +
        "\n    float a = time * 0.12, ca = cos(a), sa = sin(a);" +
        "\n    float3 ro = float3(0.0, 0.0, time * 1.4);" +
        "\n    float3 rd = normalize(float3(uv, 1.1));" +
        "\n    rd.xy = float2(ca * rd.x - sa * rd.y, sa * rd.x + ca * rd.y);" +
        "\n    float d = 0.02, glow = 0.0;" +
        "\n    bool hit = false;" +
        "\n    float3 p = ro;" +
        "\n    [loop] for (int i = 0; i < 200; i++) {" +
        "\n        p = ro + rd * d;" +
        "\n        float h = map(p);" +
        "\n        glow += exp(-max(h, 0.0) * 30.0) * 0.007;" +
        "\n        if (h < 0.00025 * d) { hit = true; break; }" +
        "\n        d += h * 0.9;" +
        "\n        if (d > 30.0) break;" +
        "\n    }" +
        "\n    float3 col = float3(0.01, 0.015, 0.035);" +
        "\n    if (hit) {" +
        "\n        float3 n = normalAt(p, 0.0008 * d);" +
        "\n        float diff = saturate(dot(n, normalize(float3(0.4, 0.7, -0.6))));" +
        "\n        float rim = pow(1.0 - saturate(dot(n, -rd)), 3.0);" +
        "\n        col = lerp(float3(0.05, 0.2, 0.75), float3(0.2, 0.85, 1.0), diff) * (0.25 + 0.75 * diff) + rim * float3(0.4, 0.6, 1.0);" +
        "\n    }" +
        "\n    col += glow * float3(0.15, 0.5, 1.0);" +
        "\n    col *= exp(-d * 0.09);" +
        "\n    return float4(pow(saturate(col), 0.4545), 1.0);" +
        "\n}";

        // ---- window ----

        const uint WS_EX_TOPMOST = 0x00000008;
        const uint WS_POPUP = 0x80000000;
        const uint WS_VISIBLE = 0x10000000;

        /// <summary>
        /// Registered once per process under the class name that CreateWindowExW uses.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern ushort RegisterClassExW(ref WNDCLASSEX c);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowExW(uint ex, string cls, string title, uint style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool PeekMessageW(out MSG m, IntPtr hwnd, uint min, uint max, uint remove);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG m);
        [DllImport("user32.dll")] static extern IntPtr DispatchMessageW(ref MSG m);
        [DllImport("user32.dll")] static extern int ShowCursor(bool show);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEX {
            public int cbSize; public uint style; public IntPtr lpfnWndProc;
            public int cbClsExtra; public int cbWndExtra; public IntPtr hInstance;
            public IntPtr hIcon; public IntPtr hCursor; public IntPtr hbrBackground;
            public string lpszMenuName; public string lpszClassName; public IntPtr hIconSm;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam;
                     public uint time; public int x, y; }
        /// <summary>
        /// The window procedure forwards every message to DefWindowProcW.
        /// </summary>
        delegate IntPtr WndProcFn(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Kept in a static field so the delegate behind the function pointer given to
        /// RegisterClassExW stays reachable for as long as the window class exists.
        /// </summary>
        static readonly WndProcFn Proc = (h, m, w, l) => DefWindowProcW(h, m, w, l);
        /// <summary>
        /// Later instances reuse the registered class instead of registering it again.
        /// </summary>
        static bool classRegistered;

        // ---- Direct3D 11, vtable slots ----
        //
        // Every D3D object is a COM pointer whose first word points at a
        // table of function pointers. Calling a method means reading one
        // slot of that table, so Slot reads it and GetDelegateForFunctionPointer
        // turns it into something callable, with no COM interop package at
        // all. The slot numbers are the interface declaration order.

        [DllImport("d3d11.dll")]
        static extern int D3D11CreateDeviceAndSwapChain(IntPtr adapter, int driverType, IntPtr software,
            uint flags, IntPtr levels, uint numLevels, uint sdk, ref SwapDesc desc,
            out IntPtr swap, out IntPtr device, out int level, out IntPtr context);
        [DllImport("dxgi.dll")]
        static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);
        [DllImport("d3dcompiler_47.dll")]
        static extern int D3DCompile([MarshalAsAttribute(UnmanagedType.LPStr)] string src,
            IntPtr length, [MarshalAsAttribute(UnmanagedType.LPStr)] string name, IntPtr defines,
            IntPtr include, [MarshalAsAttribute(UnmanagedType.LPStr)] string entry,
            [MarshalAsAttribute(UnmanagedType.LPStr)] string target, uint flags1, uint flags2,
            out IntPtr code, out IntPtr errors);

        /// <summary>
        /// Reads the vtable address from the object's first word, then the entry at
        /// index·IntPtr.Size. For example, slot 8 on a 64-bit process is byte 64. Each delegate
        /// type takes the object pointer as its first argument, because the native method expects
        /// it there. Every call builds a new delegate, so hot paths use the ones Bind caches.
        /// </summary>
        static T Slot<T>(IntPtr obj, int index) where T : class {
            IntPtr vt = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vt, index * IntPtr.Size));
        }

        /// <summary>
        /// rtv and dsv are also in the owned list. ctx, swap and device are not; Dispose releases
        /// those three separately.
        /// </summary>
        IntPtr hwnd, swap, device, ctx, rtv, dsv;
        IntPtr drawVs, drawPs, fullVs, barPs, shaderPs;
        IntPtr layout, vb, ib, cbFrame, cbInst, cbFx;
        int width, height;
        long freq;
        /// <summary>
        /// True only when the device was created with the first swap-chain flag set; Loop then
        /// presents with 512.
        /// </summary>
        bool tearing;

        /// <summary>
        /// Stays empty when no high-performance adapter was found or its description could not be
        /// read.
        /// </summary>
        public string AdapterName = "";

        /// <summary>
        /// A windowWidth of 0 means full screen at the primary display's size, and windowHeight is
        /// then ignored. freq is the tick rate that Loop divides counter differences by to get
        /// seconds.
        /// </summary>
        public GpuBench(int windowWidth, int windowHeight) {
            Native.QueryPerformanceFrequency(out freq);
            bool fullscreen = windowWidth == 0;
            width = fullscreen ? GetSystemMetrics(0) : windowWidth;
            height = fullscreen ? GetSystemMetrics(1) : windowHeight;

            IntPtr instance = GetModuleHandleW(null);
            if (!classRegistered) {
                var wc = new WNDCLASSEX {
                    cbSize = Marshal.SizeOf(typeof(WNDCLASSEX)),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
                    hInstance = instance,
                    lpszClassName = "TachyonBench"
                };
                RegisterClassExW(ref wc);
                classRegistered = true;
            }
            // WS_POPUP, topmost and in the foreground, so the desktop stays
            // out of the picture.
            hwnd = CreateWindowExW(WS_EX_TOPMOST, "TachyonBench", "Tachyon Proof Lab",
                WS_POPUP | WS_VISIBLE, 0, 0, width, height, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
            // This throw happens before the try, since there is nothing yet to dispose.
            if (hwnd == IntPtr.Zero) { throw new InvalidOperationException("Could not create the test window."); }
            // A failure from here on disposes what was made so far: the window goes, the cursor
            // comes back and the COM objects already created are released.
            try {
                SetForegroundWindow(hwnd);
                if (fullscreen) { ShowCursor(false); }

                // IntPtr.Zero when any DXGI step fails. The device call then passes no adapter and
                // driver type 1, while an explicit adapter goes with driver type 0.
                IntPtr adapter = HighPerformanceAdapter();
                var desc = new SwapDesc {
                    Width = (uint)width, Height = (uint)height,
                    RefreshD = 1, Format = 87, SampleCount = 1,
                    BufferUsage = 32, BufferCount = 2,
                    OutputWindow = hwnd, Windowed = 1,
                    SwapEffect = 4,
                    Flags = 2048
                };
                // The first attempt asks for swap-chain Flags 2048. If it fails, the retry clears
                // Flags and tearing stays false.
                int hr = D3D11CreateDeviceAndSwapChain(adapter, adapter != IntPtr.Zero ? 0 : 1, IntPtr.Zero,
                    0, IntPtr.Zero, 0, 7, ref desc, out swap, out device, out int level, out ctx);
                // Tearing is how the score is taken: without it every frame waits
                // for the next vertical blank and the panel's refresh rate caps
                // the score, measuring the monitor.
                tearing = hr >= 0;
                if (hr < 0) {
                    desc.Flags = 0;
                    hr = D3D11CreateDeviceAndSwapChain(adapter, adapter != IntPtr.Zero ? 0 : 1, IntPtr.Zero,
                        0, IntPtr.Zero, 0, 7, ref desc, out swap, out device, out level, out ctx);
                }
                // Released before Check, so the adapter reference is dropped whether or not the
                // device was created.
                if (adapter != IntPtr.Zero) { Marshal.Release(adapter); }
                // Check throws on failure, so Bind never reads slots from a null swap chain or
                // context.
                Check(hr, "Creating the Direct3D device");

                Bind();
                CreateTargets();
                CreateResources();
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Creates a factory and queries it for the IDXGIFactory6 interface. It asks slot 29 for
        /// adapter 0 with preference 2, then reads that adapter's description. Each factory
        /// reference is released by its finally, even on an early return. The adapter pointer is
        /// returned with its reference held, and the constructor releases it after creating the
        /// device.
        /// </summary>
        IntPtr HighPerformanceAdapter() {
            var iidFactory = new Guid("7b7166ec-21c7-44ae-b21a-c9ae321ae369"); // IDXGIFactory1
            var iidFactory6 = new Guid("c1b6694f-ff09-44a9-b03c-77900a0a1d17"); // IDXGIFactory6
            var iid = new Guid("29038f61-3839-4626-91fd-086879011a05"); // IDXGIAdapter1
            IntPtr factory, factory6, result = IntPtr.Zero;
            if (CreateDXGIFactory1(ref iidFactory, out factory) < 0) { return IntPtr.Zero; }
            try {
                if (Marshal.QueryInterface(factory, ref iidFactory6, out factory6) < 0) { return IntPtr.Zero; }
                try {
                    if (Slot<EnumByPrefFn>(factory6, 29)(factory6, 0, 2, ref iid, out result) < 0) { return IntPtr.Zero; }
                } finally { Marshal.Release(factory6); }
            } finally { Marshal.Release(factory); }

            // Slot 10 writes a descriptor whose first field is the wide-character name. The 512
            // bytes exceed that descriptor, and PtrToStringUni stops at the name's terminator.
            IntPtr desc = Marshal.AllocHGlobal(512);
            try {
                if (Slot<GetDescFn>(result, 10)(result, desc) >= 0) {
                    AdapterName = Marshal.PtrToStringUni(desc);
                }
            } finally { Marshal.FreeHGlobal(desc); }
            return result;
        }

        /// <summary>
        /// Caches every context and swap-chain method the frame loops call, so the draw scene's
        /// 40,000 draws per frame skip the vtable read and delegate creation. Must run after the
        /// device call, because it reads from swap and ctx.
        /// </summary>
        void Bind() {
            present = Slot<PresentFn>(swap, 8);
            vsSetCb = Slot<SetCbFn>(ctx, 7);
            psSet = Slot<SetShaderFn>(ctx, 9);
            vsSet = Slot<SetShaderFn>(ctx, 11);
            drawIndexed = Slot<DrawIndexedFn>(ctx, 12);
            draw = Slot<DrawFn>(ctx, 13);
            map = Slot<MapFn>(ctx, 14);
            unmap = Slot<UnmapFn>(ctx, 15);
            psSetCb = Slot<SetCbFn>(ctx, 16);
            setLayout = Slot<SetLayoutFn>(ctx, 17);
            setVb = Slot<SetVbFn>(ctx, 18);
            setIb = Slot<SetIbFn>(ctx, 19);
            setTopology = Slot<SetTopologyFn>(ctx, 24);
            setTargets = Slot<SetTargetsFn>(ctx, 33);
            setViewports = Slot<SetViewportsFn>(ctx, 44);
            clearRtv = Slot<ClearRtvFn>(ctx, 50);
            clearDsv = Slot<ClearDsvFn>(ctx, 53);
        }

        /// <summary>
        /// Builds the colour view on swap-chain buffer 0 and a depth texture of the same size with
        /// its view. The back-buffer reference is released right after its view is made, because
        /// the view keeps the resource alive. The texture is owned before its view, so Dispose
        /// releases the view first.
        /// </summary>
        void CreateTargets() {
            var iid = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c"); // ID3D11Texture2D
            IntPtr backBuffer;
            Check(Slot<GetBufferFn>(swap, 9)(swap, 0, ref iid, out backBuffer), "Getting the back buffer");
            Check(Slot<CreateViewFn>(device, 9)(device, backBuffer, IntPtr.Zero, out rtv), "Creating the render target");
            Marshal.Release(backBuffer);
            Own(rtv);

            var tex = new Tex2DDesc {
                Width = (uint)width, Height = (uint)height, Mips = 1, Array = 1,
                Format = 40, // DXGI_FORMAT_D32_FLOAT
                SampleCount = 1, BindFlags = 64
            };
            IntPtr texture;
            Check(Slot<CreateTex2DFn>(device, 5)(device, ref tex, IntPtr.Zero, out texture), "Creating the depth buffer");
            Own(texture);
            Check(Slot<CreateViewFn>(device, 10)(device, texture, IntPtr.Zero, out dsv), "Creating the depth view");
            Own(dsv);
        }

        /// <summary>
        /// Compiles the entry point "main" for the given target with no defines, includes or flags.
        /// The length passed is the character count, which equals the byte count for these ASCII
        /// sources. The code blob is owned, because CreateResources keeps the vertex shader's
        /// bytecode for the input layout.
        /// </summary>
        IntPtr Compile(string source, string target) {
            IntPtr code, errors;
            int hr = D3DCompile(source, new IntPtr(source.Length), null, IntPtr.Zero, IntPtr.Zero, "main", target, 0, 0, out code, out errors);
            try {
                if (hr < 0) {
                    // On failure the error blob's pointer, from slot 3, is read as ANSI text. A
                    // failure without a blob reports "unknown error".
                    string message = errors != IntPtr.Zero
                        ? Marshal.PtrToStringAnsi(Slot<BlobPtrFn>(errors, 3)(errors))
                        : "unknown error";
                    throw new InvalidOperationException("Shader compile failed: " + message);
                }
            } finally {
                // A compile with warnings returns a blob too, so it is released on both paths.
                if (errors != IntPtr.Zero) { Marshal.Release(errors); }
            }
            return Own(code);
        }

        /// <summary>
        /// Slot 3 returns the blob's data pointer and slot 4 its byte size; BlobSize returns it as
        /// a pointer-sized integer.
        /// </summary>
        static IntPtr BlobData(IntPtr blob) { return Slot<BlobPtrFn>(blob, 3)(blob); }
        static IntPtr BlobSize(IntPtr blob) { return Slot<BlobPtrFn>(blob, 4)(blob); }

        /// <summary>
        /// Device slot 12 creates a vertex shader and slot 15 a pixel shader. Both get the compiled
        /// blob's bytes and no class linkage.
        /// </summary>
        IntPtr MakeVs(IntPtr code) {
            IntPtr shader;
            Check(Slot<CreateShaderFn>(device, 12)(device, BlobData(code), BlobSize(code), IntPtr.Zero, out shader), "Creating a vertex shader");
            return Own(shader);
        }
        IntPtr MakePs(IntPtr code) {
            IntPtr shader;
            Check(Slot<CreateShaderFn>(device, 15)(device, BlobData(code), BlobSize(code), IntPtr.Zero, out shader), "Creating a pixel shader");
            return Own(shader);
        }

        /// <summary>
        /// With data given, the pointer is wrapped in a subresource record in unmanaged memory,
        /// freed once creation returns. The device copies initial data at creation, so the caller's
        /// memory only has to stay valid for this call. That is why the fixed blocks in
        /// CreateResources are enough.
        /// </summary>
        IntPtr MakeBuffer(uint size, uint usage, uint bind, uint cpu, IntPtr data) {
            var desc = new BufferDesc { ByteWidth = size, Usage = usage, BindFlags = bind, CpuAccess = cpu };
            IntPtr buffer;
            var create = Slot<CreateBufferFn>(device, 3);
            if (data == IntPtr.Zero) {
                Check(create(device, ref desc, IntPtr.Zero, out buffer), "Creating a buffer");
            } else {
                var init = new SubresourceData { Mem = data };
                IntPtr initPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SubresourceData)));
                Marshal.StructureToPtr(init, initPtr, false);
                try { Check(create(device, ref desc, initPtr, out buffer), "Creating a buffer"); }
                finally { Marshal.FreeHGlobal(initPtr); }
            }
            return Own(buffer);
        }

        /// <summary>
        /// Compiles all five shaders, builds the input layout, fills the cube's vertex and index
        /// buffers and creates the three constant buffers. Every object goes into the owned list
        /// through Own.
        /// </summary>
        unsafe void CreateResources() {
            // Kept in its own variable, because the layout below is validated against this vertex
            // shader's bytecode.
            IntPtr drawCode = Compile(DrawVs, "vs_5_0");
            drawVs = MakeVs(drawCode);
            drawPs = MakePs(Compile(DrawPs, "ps_5_0"));
            fullVs = MakeVs(Compile(FullVs, "vs_5_0"));
            barPs = MakePs(Compile(BarPs, "ps_5_0"));
            shaderPs = MakePs(Compile(ShaderPs, "ps_5_0"));

            // The semantic names must be ANSI strings in unmanaged memory. They are freed once the
            // layout exists.
            IntPtr semPos = Marshal.StringToHGlobalAnsi("POSITION");
            IntPtr semNormal = Marshal.StringToHGlobalAnsi("NORMAL");
            var elements = new InputElement[] {
                new InputElement { Semantic = semPos, Format = 6, Offset = 0 },   // R32G32B32_FLOAT
                new InputElement { Semantic = semNormal, Format = 6, Offset = 12 },
            };
            // Two elements: POSITION at byte 0 and NORMAL at byte 12. This gives a 24-byte vertex,
            // the stride RunDrawScene binds.
            Check(Slot<CreateLayoutFn>(device, 11)(device, elements, 2, BlobData(drawCode), BlobSize(drawCode), out layout), "Creating the input layout");
            Own(layout);
            Marshal.FreeHGlobal(semPos);
            Marshal.FreeHGlobal(semNormal);

            float[] v = CubeVertices();
            ushort[] i = CubeIndices();
            // 24 vertices × 6 floats × 4 bytes = 576 bytes, and 36 indices × 2 bytes = 72 bytes.
            fixed (float* pv = v) { vb = MakeBuffer((uint)(v.Length * 4), 1, 1, 0, (IntPtr)pv); }
            fixed (ushort* pi = i) { ib = MakeBuffer((uint)(i.Length * 2), 1, 2, 0, (IntPtr)pi); }

            // frame: the view-projection and the eye, 80 bytes.
            // inst:  xyz, scale, tint, 32 bytes.
            // fx:    resolution, time and progress, 16 bytes.
            cbFrame = MakeBuffer(80, 2, 4, 65536, IntPtr.Zero);
            cbInst = MakeBuffer(32, 2, 4, 65536, IntPtr.Zero);
            cbFx = MakeBuffer(16, 2, 4, 65536, IntPtr.Zero);
        }

        // A cube with flat per-face normals, 24 vertices so the lighting
        // is faceted and the index buffer stays 36 long.
        static float[] CubeVertices() {
            // Each face has its normal n and an in-plane axis u: x for the ±Y faces, y for the
            // others. The second axis b = n × u. For face 0, n = (0,0,-1) and u = (0,1,0), so b =
            // (1,0,0). Its corners come out in the z = -1 plane as (-1,-1), (-1,1), (1,1), (1,-1).
            // Each vertex is written as a position followed by the face normal.
            float[,] axes = { { 0, 0, -1 }, { 0, 0, 1 }, { -1, 0, 0 }, { 1, 0, 0 }, { 0, -1, 0 }, { 0, 1, 0 } };
            var list = new List<float>();
            for (int face = 0; face < 6; face++) {
                float nx = axes[face, 0], ny = axes[face, 1], nz = axes[face, 2];
                float ux = ny != 0 ? 1 : 0, uy = ny != 0 ? 0 : 1, uz = 0;
                float bx = ny * uz - nz * uy, by = nz * ux - nx * uz, bz = nx * uy - ny * ux;
                foreach (float[] corner in new[] {
                    new[] { -1f, -1f }, new[] { 1f, -1f }, new[] { 1f, 1f }, new[] { -1f, 1f } }) {
                    list.Add(nx + ux * corner[0] + bx * corner[1]);
                    list.Add(ny + uy * corner[0] + by * corner[1]);
                    list.Add(nz + uz * corner[0] + bz * corner[1]);
                    list.Add(nx); list.Add(ny); list.Add(nz);
                }
            }
            return list.ToArray();
        }

        static ushort[] CubeIndices() {
            var list = new List<ushort>();
            for (int face = 0; face < 6; face++) {
                // Index of the face's first vertex. The largest index, 23, fits in a ushort.
                ushort q = (ushort)(face * 4);
                // Each face is two triangles, (q, q+1, q+2) and (q, q+2, q+3), over its four
                // corners. The winding order decides which faces survive back-face culling: seen
                // from outside the cube this order runs clockwise, the default front face.
                list.AddRange(new[] { q, (ushort)(q + 1), (ushort)(q + 2),
                                      q, (ushort)(q + 2), (ushort)(q + 3) });
            }
            return list.ToArray();
        }

        // View-projection, stored column major for the shader; the camera
        // rolls about and moves along Z.
        unsafe static void ViewProjection(float* m, float eyeZ, float roll, float aspect) {
            // The view matrix rotates x and y by the roll angle and moves z by -eyeZ. A point at
            // world z = eyeZ + 5 therefore lands at view z = 5.
            float cr = (float)Math.Cos(roll), sr = (float)Math.Sin(roll);
            // View: roll about Z and move by the eye.
            float[,] view = {
                { cr, sr, 0, 0 },
                { -sr, cr, 0, 0 },
                { 0, 0, 1, -eyeZ },
                { 0, 0, 0, 1 }
            };
            // A vertical half-angle of 0.6 rad gives focal ≈ 1.462. The x scale divides that by
            // aspect, so 16:9 gives about 0.822. Depth maps view z = near to 0 and z = far to 1
            // after the divide by w = z. At z = 5 the stored depth is about 0.981.
            float focal = 1f / (float)Math.Tan(0.6), f = focal / aspect, near = 0.1f, far = 160f;
            float[,] proj = {
                { f, 0, 0, 0 },
                { 0, focal, 0, 0 },
                { 0, 0, far / (far - near), -near * (far / (far - near)) },
                { 0, 0, 1, 0 }
            };
            for (int r = 0; r < 4; r++) {
                for (int c = 0; c < 4; c++) {
                    float s = 0;
                    for (int k = 0; k < 4; k++) { s += proj[r, k] * view[k, c]; }
                    // Writes (proj·view)[r,c] at index c·4 + r, which is column-major order. The
                    // shader's cbuffer reads it that way and multiplies mul(vp, v).
                    m[c * 4 + r] = s;
                }
            }
        }

        /// <summary>
        /// Drains every queued message for the thread, then reports whether the key with code 0x1B
        /// is held down right now (the high bit of GetAsyncKeyState).
        /// </summary>
        bool Pump() {
            MSG msg;
            while (PeekMessageW(out msg, IntPtr.Zero, 0, 0, 1)) {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
            return (GetAsyncKeyState(0x1B) & 0x8000) != 0;
        }

        /// <summary>
        /// Fills the 16-byte Fx buffer as res.xy, time and progress. This is the layout both BarPs
        /// and ShaderPs declare at b0.
        /// </summary>
        unsafe void WriteFx(float t, float progress) {
            Mapped mapped;
            Check(map(ctx, cbFx, 0, 4, 0, out mapped), "Mapping a constant buffer");
            float* fx = (float*)mapped.Data;
            fx[0] = width; fx[1] = height; fx[2] = t; fx[3] = progress;
            unmap(ctx, cbFx, 0);
        }

        /// <summary>
        /// Sets a full-window viewport with depth 0 to 1, binds the single colour target with the
        /// depth view, and clears colour and depth. Depth is cleared to 1.0, the far end of that
        /// range.
        /// </summary>
        void BeginTarget(float[] clear) {
            var vp = new Viewport { W = width, H = height, MaxZ = 1 };
            setViewports(ctx, 1, ref vp);
            IntPtr target = rtv;
            setTargets(ctx, 1, ref target, dsv);
            clearRtv(ctx, rtv, clear);
            clearDsv(ctx, dsv, 1, 1.0f, 0);
        }

        // Runs `seconds` of frames and times each one from Present to
        // Present, without vsync.
        double[] Loop(double seconds, Func<bool> cancelled, Action<float, float> frame) {
            var samples = new List<double>(4096);
            long start, last;
            Native.QueryPerformanceCounter(out start);
            last = start;
            uint flag = tearing ? 512u : 0u; // DXGI_PRESENT_ALLOW_TEARING
            while (true) {
                long now;
                Native.QueryPerformanceCounter(out now);
                double clock = (now - start) / (double)freq;
                if (clock >= seconds) { break; }
                frame((float)clock, (float)(clock / seconds));
                present(swap, 0, flag);
                Native.QueryPerformanceCounter(out now);
                samples.Add((now - last) * 1000.0 / freq);
                last = now;

                if (Pump() || (cancelled != null && cancelled())) {
                    throw new BenchCancelled();
                }
            }
            return samples.ToArray();
        }

        // Mean FPS is frames over time; 1% low is the mean of the slowest
        // hundredth measured, skipping the first few frames of ramp-up.
        static SceneResult Summarize(double[] frames) {
            double[] steady = frames.Skip(Math.Min(5, frames.Length / 10)).ToArray();
            double[] sorted = steady.OrderByDescending(v => v).ToArray();
            double[] worst = sorted.Take(Math.Max(1, sorted.Length / 100)).ToArray();
            return new SceneResult {
                FrameMs = steady,
                Fps = 1000.0 / steady.Average(),
                Low1 = 1000.0 / worst.Average()
            };
        }

        /// <summary>
        /// Per frame, this binds the cube pipeline and writes the camera. It then rewrites the
        /// instance buffer and issues one indexed draw per instance, and finally draws the progress
        /// bar with the full-screen triangle.
        /// </summary>
        public unsafe SceneResult RunDrawScene(double seconds, Func<bool> cancelled) {
            float[] clear = { 0.008f, 0.012f, 0.03f, 1f };
            float aspect = (float)width / height;
            uint stride = 24, offset = 0;
            // The binding delegates take these by ref, as one-element arrays, so they are held in
            // locals.
            IntPtr vbLocal = vb;
            IntPtr frameCb = cbFrame, instCb = cbInst, fxCb = cbFx;

            // 40,000 instances on a spiral, arguments fixed per instance so
            // the CPU cost is the submission itself.
            float[] inst = new float[DrawCalls * 8];
            // Instances climb a spiral of radius 5 ± 2, rising 0.0075 per instance, so the last is
            // near z = 300. k = 0 gives position (5, 0, 0), scale 0.135 and tint (0.18, 0.575, 1).
            // Each 8-float record matches the Inst cbuffer: inst then tint.
            for (int k = 0; k < DrawCalls; k++) {
                double angle = k * 0.37;
                double ring = 5.0 + 2.0 * Math.Sin(k * 0.013);
                double hue = 0.5 + 0.5 * Math.Sin(k * 0.02);
                inst[k * 8 + 0] = (float)(Math.Cos(angle) * ring);
                inst[k * 8 + 1] = (float)(Math.Sin(angle) * ring);
                inst[k * 8 + 2] = k * 0.0075f;
                inst[k * 8 + 3] = 0.09f + 0.09f * (float)hue;
                inst[k * 8 + 4] = 0.08f + 0.20f * (float)hue;
                inst[k * 8 + 5] = 0.30f + 0.55f * (float)hue;
                inst[k * 8 + 6] = 1f;
                inst[k * 8 + 7] = 1f;
            }

            double[] frames = Loop(seconds, cancelled, (t, progress) => {
                BeginTarget(clear);
                setLayout(ctx, layout);
                setTopology(ctx, 4); // TRIANGLELIST
                setVb(ctx, 0, 1, ref vbLocal, ref stride, ref offset);
                setIb(ctx, ib, 57 /*R16_UINT*/, 0);
                vsSet(ctx, drawVs, IntPtr.Zero, 0);
                psSet(ctx, drawPs, IntPtr.Zero, 0);
                psSetCb(ctx, 0, 1, ref frameCb);
                vsSetCb(ctx, 0, 1, ref frameCb);

                Mapped mapped;
                Check(map(ctx, cbFrame, 0, 4, 0, out mapped), "Mapping a constant buffer");
                float* fm = (float*)mapped.Data;
                // The camera moves 7 units per second and wraps every 90 units, so t = 15 gives
                // eyeZ = 15. It rolls 0.25 rad per second.
                float eyeZ = (t * 7.0f) % 90.0f;
                ViewProjection(fm, eyeZ, t * 0.25f, aspect);
                // The eye follows the 16-float matrix at floats 16 to 19, filling the 80-byte
                // Frame buffer. DrawPs uses it for the view direction and fog distance.
                fm[16] = 0; fm[17] = 0; fm[18] = eyeZ; fm[19] = 1;
                unmap(ctx, cbFrame, 0);

                // Pins the instance table once for all 40,000 copies in this frame.
                fixed (float* instance = inst) {
                    for (int k = 0; k < DrawCalls; k++) {
                        Mapped imapped;
                        map(ctx, cbInst, 0, 4, 0, out imapped);
                        float* dst = (float*)imapped.Data;
                        float* src = instance + k * 8;
                        // Copies one 32-byte record into the freshly mapped buffer before that
                        // instance's draw. The buffer is rebound at b1 before each of the 36-index
                        // draws.
                        for (int q = 0; q < 8; q++) { dst[q] = src[q]; }
                        unmap(ctx, cbInst, 0);
                        vsSetCb(ctx, 1, 1, ref instCb);
                        drawIndexed(ctx, 36, 0, 0);
                    }
                }

                // The bar pass switches to FullVs and BarPs, binds cbFx at b0 and clears the
                // layout, since the triangle is generated from vertex ids. The triangle-list
                // topology set earlier still applies.
                WriteFx(t, progress);
                vsSet(ctx, fullVs, IntPtr.Zero, 0);
                psSet(ctx, barPs, IntPtr.Zero, 0);
                psSetCb(ctx, 0, 1, ref fxCb);
                setLayout(ctx, IntPtr.Zero);
                draw(ctx, 3, 0);
            });
            return Summarize(frames);
        }

        /// <summary>
        /// One full-screen triangle per frame; all the cost is in ShaderPs. Its map repeats space
        /// every 6 units in z: z = 7 gives fmod(4007, 6) - 3 = 2. Nine folds each scale by 1.45, so
        /// dividing by s ≈ 28.3 keeps the distance estimate in world units. The ray starts at z =
        /// 1.4t, rolls 0.12 rad per second and steps 0.9 of each distance. It stops on a hit closer
        /// than 0.00025·d, past 30 units or after 200 steps. normalAt samples map four more times
        /// around the hit. The bar is drawn inside this shader, in its bottom 5 rows.
        /// </summary>
        public SceneResult RunShaderScene(double seconds, Func<bool> cancelled) {
            float[] clear = { 0f, 0f, 0f, 1f };
            IntPtr fxCb = cbFx;
            double[] frames = Loop(seconds, cancelled, (t, progress) => {
                BeginTarget(clear);
                WriteFx(t, progress);
                setLayout(ctx, IntPtr.Zero);
                setTopology(ctx, 4);
                vsSet(ctx, fullVs, IntPtr.Zero, 0);
                psSet(ctx, shaderPs, IntPtr.Zero, 0);
                psSetCb(ctx, 0, 1, ref fxCb);
                draw(ctx, 3, 0);
            });
            return Summarize(frames);
        }

        /// <summary>
        /// COM objects released by Dispose in reverse order of creation, so views go before the
        /// resources they were made from.
        /// </summary>
        readonly List<IntPtr> owned = new List<IntPtr>();
        IntPtr Own(IntPtr com) { owned.Add(com); return com; }
        /// <summary>
        /// A negative HRESULT means failure. It is shown as 8 hex digits in two's complement, so -1
        /// reads 0xFFFFFFFF.
        /// </summary>
        static void Check(int hr, string what) {
            if (hr < 0) { throw new InvalidOperationException(what + " failed (0x" + hr.ToString("X8") + ")"); }
        }

        /// <summary>
        /// Also runs from the constructor's catch, so it copes with partial setup: zero handles are
        /// skipped. Fields are cleared afterwards, so a second call finds nothing to release. The
        /// cursor is shown again before the window is destroyed.
        /// </summary>
        public void Dispose() {
            foreach (IntPtr p in Enumerable.Reverse(owned)) { Marshal.Release(p); }
            owned.Clear();
            if (ctx != IntPtr.Zero) { Marshal.Release(ctx); }
            if (swap != IntPtr.Zero) { Marshal.Release(swap); }
            if (device != IntPtr.Zero) { Marshal.Release(device); }
            ctx = swap = device = IntPtr.Zero;
            if (hwnd != IntPtr.Zero) {
                ShowCursor(true);
                DestroyWindow(hwnd);
                hwnd = IntPtr.Zero;
            }
        }

        // vtable method signatures
        delegate int PresentFn(IntPtr self, uint sync, uint flags);
        delegate void SetCbFn(IntPtr self, uint start, uint count, ref IntPtr buffer);
        delegate void SetShaderFn(IntPtr self, IntPtr shader, IntPtr instances, uint count);
        delegate void DrawIndexedFn(IntPtr self, uint count, uint first, int baseVertex);
        delegate void DrawFn(IntPtr self, uint count, uint first);
        delegate int MapFn(IntPtr self, IntPtr resource, uint sub, uint type, uint flags, out Mapped mapped);
        delegate void UnmapFn(IntPtr self, IntPtr resource, uint sub);
        delegate void SetLayoutFn(IntPtr self, IntPtr layout);
        delegate void SetVbFn(IntPtr self, uint start, uint count, ref IntPtr buffer, ref uint stride, ref uint offset);
        delegate void SetIbFn(IntPtr self, IntPtr buffer, uint format, uint offset);
        delegate void SetTopologyFn(IntPtr self, uint topology);
        delegate void SetTargetsFn(IntPtr self, uint count, ref IntPtr rtv, IntPtr dsv);
        delegate void SetViewportsFn(IntPtr self, uint count, ref Viewport vp);
        /// <summary>
        /// The colour is marshalled as a pointer to the array's four floats: red, green, blue and
        /// alpha.
        /// </summary>
        delegate void ClearRtvFn(IntPtr self, IntPtr rtv, [MarshalAs(UnmanagedType.LPArray)] float[] color);
        delegate void ClearDsvFn(IntPtr self, IntPtr dsv, uint flags, float depth, byte stencil);
        delegate int CreateBufferFn(IntPtr self, ref BufferDesc d, IntPtr init, out IntPtr buffer);
        delegate int CreateTex2DFn(IntPtr self, ref Tex2DDesc d, IntPtr init, out IntPtr tex);
        delegate int CreateViewFn(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr view);
        delegate int CreateShaderFn(IntPtr self, IntPtr code, IntPtr length, IntPtr linkage, out IntPtr shader);
        delegate int CreateLayoutFn(IntPtr self, InputElement[] elements, uint count, IntPtr code, IntPtr length, out IntPtr layout);
        delegate int GetBufferFn(IntPtr self, uint index, ref Guid iid, out IntPtr surface);
        delegate IntPtr BlobPtrFn(IntPtr self);
        /// <summary>
        /// Takes an adapter index and a preference value, and returns the adapter queried for the
        /// given interface.
        /// </summary>
        delegate int EnumByPrefFn(IntPtr self, uint index, uint pref, ref Guid iid, out IntPtr adapter);
        delegate int GetDescFn(IntPtr self, IntPtr desc);

        /// <summary>
        /// Filled by Bind and null until it has run.
        /// </summary>
        PresentFn present;
        SetCbFn vsSetCb, psSetCb;
        SetShaderFn psSet, vsSet;
        DrawIndexedFn drawIndexed;
        DrawFn draw;
        MapFn map;
        UnmapFn unmap;
        SetLayoutFn setLayout;
        SetVbFn setVb;
        SetIbFn setIb;
        SetTopologyFn setTopology;
        SetTargetsFn setTargets;
        SetViewportsFn setViewports;
        ClearRtvFn clearRtv;
        ClearDsvFn clearDsv;

        /// <summary>
        /// Mirrors the DXGI swap-chain description field by field: the mode (size, refresh
        /// rational, format, scanline order, scaling), then samples, usage, buffer count, window,
        /// windowed flag, swap effect and flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SwapDesc {
            public uint Width, Height, RefreshN, RefreshD, Format, Scanline, Scaling;
            public uint SampleCount, SampleQuality, BufferUsage, BufferCount;
            public IntPtr OutputWindow; public int Windowed; public uint SwapEffect, Flags;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct Tex2DDesc {
            public uint Width, Height, Mips, Array, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccess, Misc;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct Viewport { public float X, Y, W, H, MinZ, MaxZ; }
        [StructLayout(LayoutKind.Sequential)]
        struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CpuAccess, Misc, Stride; }
        [StructLayout(LayoutKind.Sequential)]
        struct SubresourceData { public IntPtr Mem; public uint Pitch, SlicePitch; }
        [StructLayout(LayoutKind.Sequential)]
        struct Mapped { public IntPtr Data; public uint RowPitch, DepthPitch; }
        /// <summary>
        /// Semantic points to an ANSI name. Index, Slot, Class and Step left at zero give semantic
        /// index 0, input slot 0 and per-vertex data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct InputElement {
            public IntPtr Semantic; public uint Index, Format, Slot, Offset, Class, Step;
        }
    }
}
