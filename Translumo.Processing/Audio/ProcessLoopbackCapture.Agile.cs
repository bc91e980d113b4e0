using System.Runtime.InteropServices;

namespace Translumo.Processing.Audio;

public sealed partial class ProcessLoopbackCapture
{
    /// <summary>
    /// COM marker: an object implementing it may be called from any thread without marshalling.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    private interface IAgileObject
    {
    }
}
