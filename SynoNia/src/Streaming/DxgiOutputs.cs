using SynoNia.Core.Streaming;
using Vortice.DXGI;

namespace SynoNia.Streaming;

/// <summary>The screens ddagrab can capture, numbered as it numbers them: every output of every adapter, in order.</summary>
public static class DxgiOutputs
{
    public static IReadOnlyList<CaptureSource> List()
    {
        var screens = new List<CaptureSource>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var index = 0;
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                using (adapter)
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            var d = output.Description;
                            var r = d.DesktopCoordinates;
                            if (d.AttachedToDesktop)
                                screens.Add(new CaptureSource(index, d.DeviceName, r.Right - r.Left, r.Bottom - r.Top,
                                    Primary: r.Left == 0 && r.Top == 0));
                            index++;
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or DllNotFoundException or EntryPointNotFoundException) { }
        return screens;
    }
}
