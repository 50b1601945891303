// Stand-in for the Vortice Direct2D/DirectWrite/DXGI libraries (renderer): DXGI, Direct3D 11 and
// DCommon. There is no GPU: the swap chain's back buffer is a System.Drawing bitmap the size of the
// window, and Present draws it on the window.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87 }

    [Flags] public enum PresentFlags { None = 0 }

    [Flags] public enum SwapChainFlags { None = 0 }

    public enum MemorySegmentGroup { Local = 0, NonLocal = 1 }

    public struct QueryVideoMemoryInfo { public ulong CurrentUsage; }

    public static class ResultCode
    {
        public static readonly Result DeviceRemoved = new Result(0x887A0005u);
        public static readonly Result DeviceReset = new Result(0x887A0007u);
    }

    public struct SwapChainDescription1
    {
        public uint Width, Height;
        public Format Format;

        public SwapChainDescription1(uint width, uint height, Format format = Format.B8G8R8A8_UNorm)
        {
            Width = width; Height = height; Format = format;
        }
    }

    public class IDXGIObject : ComObject
    {
        /// <summary>
        /// Ignores the real parent and always gives a new factory cast to T, so any T that is not a
        /// factory class throws InvalidCastException.
        /// </summary>
        public T GetParent<T>() where T : ComObject => (T)(ComObject)new IDXGIFactory2();
    }

    public class IDXGIDevice : IDXGIObject
    {
        public IDXGIAdapter GetAdapter() => new IDXGIAdapter3();
    }

    public class IDXGIAdapter : IDXGIObject
    {
        public override T QueryInterface<T>() => (T)(ComObject)this;
    }

    public class IDXGIAdapter3 : IDXGIAdapter
    {
        // No video memory here.
        public QueryVideoMemoryInfo QueryVideoMemoryInfo(uint nodeIndex, MemorySegmentGroup memorySegmentGroup) => default;
    }

    public class IDXGIFactory2 : IDXGIObject
    {
        public IDXGISwapChain1 CreateSwapChainForHwnd(ComObject device, IntPtr hwnd, SwapChainDescription1 desc) =>
            new IDXGISwapChain1(hwnd, (int)desc.Width, (int)desc.Height);
    }

    public class IDXGISurface : IDXGIObject
    {
        internal readonly Bitmap Pixels;

        internal IDXGISurface(Bitmap pixels) { Pixels = pixels; }
    }

    public class IDXGISwapChain1 : IDXGIObject
    {
        private readonly IntPtr _hwnd;

        /// <summary>The back buffer every draw lands in; tests read it.</summary>
        public Bitmap BackBuffer { get; private set; }

        private readonly FrameKeeper _keeper;
        private bool _presented, _disposed;

        internal IDXGISwapChain1(IntPtr hwnd, int width, int height)
        {
            _hwnd = hwnd;
            BackBuffer = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppPArgb);
            if (Type.GetType("Mono.Runtime") != null) _keeper = new FrameKeeper(this, hwnd);
        }

        /// <summary>
        /// A DXGI window keeps showing its last frame when uncovered. Under Mono each NativeWindow
        /// on a handle sees the messages after the control, so this one shows the frame again
        /// after every repaint.
        /// </summary>
        private sealed class FrameKeeper : NativeWindow
        {
            private readonly IDXGISwapChain1 _owner;

            internal FrameKeeper(IDXGISwapChain1 owner, IntPtr hwnd) { _owner = owner; AssignHandle(hwnd); }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x000F && _owner._presented) _owner.Present(0, PresentFlags.None); // WM_PAINT
            }
        }

        protected override bool IsDisposed => _disposed;

        protected override void DisposeCore(IntPtr nativePointer, bool disposing)
        {
            _disposed = true;
            _keeper?.ReleaseHandle();
        }

        public T GetBuffer<T>(uint index) where T : ComObject => (T)(ComObject)new Direct3D11.ID3D11Texture2D(BackBuffer);

        /// <summary>
        /// Ignores syncInterval and flags, so it never waits for a vertical blank, and returns
        /// Result.Ok even when the window is gone and nothing is drawn.
        /// </summary>
        public Result Present(uint syncInterval, PresentFlags flags)
        {
            var control = Control.FromHandle(_hwnd);
            if (control != null && control.IsHandleCreated && !control.IsDisposed)
            {
                using (var g = control.CreateGraphics())
                {
                    g.DrawImageUnscaled(BackBuffer, 0, 0);
                }
                _presented = true;
            }
            return Result.Ok;
        }

        /// <summary>
        /// bufferCount, newFormat and swapChainFlags are ignored; the new back buffer is always
        /// 32-bit premultiplied ARGB.
        /// </summary>
        public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, SwapChainFlags swapChainFlags)
        {
            var old = BackBuffer;
            BackBuffer = new Bitmap(Math.Max(1, (int)width), Math.Max(1, (int)height), PixelFormat.Format32bppPArgb);
            old.Dispose();
            return Result.Ok;
        }
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown = 0, Hardware = 1, Reference = 2, Null = 3, Software = 4, Warp = 5 }

    public enum FeatureLevel { Level_10_0 = 0xa000, Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}

namespace Vortice.Direct3D11
{
    using Vortice.Direct3D;

    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20 }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            // Ignores every argument and always succeeds, unlike Direct3D 11, which can fail for
            // an unsupported driver type or feature level.
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public class ID3D11Device : ComObject
    {
        public override T QueryInterface<T>() => (T)(ComObject)new IDXGIDevice();
    }

    public class ID3D11DeviceContext : ComObject { }

    public class ID3D11Texture2D : ComObject
    {
        private readonly Bitmap _pixels;

        internal ID3D11Texture2D(Bitmap pixels) { _pixels = pixels; }

        public override T QueryInterface<T>() => (T)(ComObject)new IDXGISurface(_pixels);
    }
}

namespace Vortice.DCommon
{
    public enum AlphaMode { Unknown = 0, Premultiplied = 1, Straight = 2, Ignore = 3 }

    public struct PixelFormat
    {
        public Format Format;
        public AlphaMode AlphaMode;

        public PixelFormat(Format format, AlphaMode alphaMode) { Format = format; AlphaMode = alphaMode; }
    }
}
