/*
 * Declares the haptic device kinds and the internal WinRT interface of the input haptics manager.
 * Through it the program sends a waveform id with a fallback id, optionally with an intensity, a
 * play duration or a play count with a pause, stops feedback, and swaps the current haptics
 * controller.
 */
namespace Windows.Devices.Haptics
{
    [global::WinRT.WindowsRuntimeTypeAttribute("Windows.Foundation.UniversalApiContract")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.EnumTypeDetails<global::Windows.Devices.Haptics.HapticDeviceType>))]
    [global::Windows.Foundation.Metadata.ContractVersionAttribute(typeof(global::Windows.Foundation.UniversalApiContract), 1245184u)]
    public enum HapticDeviceType
    {
        /// <summary>
        /// None is zero, so it is the value of an unset HapticDeviceType.
        /// </summary>
        None = 0,
        Generic = 1,
        Pen = 2,
        Touchpad = 3,
        Mouse = 4,
    }

    [global::System.Runtime.InteropServices.Guid("040E91DF-BB3A-507C-9E25-A2D2C685B2E5")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Haptics.IInputHapticsManager))]
    [global::WinRT.WindowsRuntimeTypeAttribute("Windows.Foundation.UniversalApiContract")]
    [global::Windows.Foundation.Metadata.ContractVersionAttribute(typeof(global::Windows.Foundation.UniversalApiContract), 1245184u)]
    internal interface IInputHapticsManager
    {
        /// <summary>
        /// Both overloads share the C# name; the Overload attribute gives each a distinct WinRT
        /// method name.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("TrySendHapticWaveform")]
        bool TrySendHapticWaveform(ushort waveform, ushort waveformFallback);
        [global::Windows.Foundation.Metadata.OverloadAttribute("TrySendHapticWaveformWithIntensity")]
        bool TrySendHapticWaveform(ushort waveform, ushort waveformFallback, double intensity);
        bool TrySendHapticWaveformForDuration(ushort waveform, ushort waveformFallback, double intensity, global::System.TimeSpan playDuration);
        bool TrySendHapticWaveformForPlayCount(ushort waveform, ushort waveformFallback, double intensity, int playCount, global::System.TimeSpan replayPauseInterval);
        bool TryStopFeedback();
        /// <summary>
        /// The returned token is what ClearOverrideHapticsController takes to undo this override.
        /// </summary>
        HapticsControllerOverrideToken SetOverrideHapticsController(HapticDeviceType deviceType, SimpleHapticsController controller);
        void ClearOverrideHapticsController(HapticsControllerOverrideToken token);
        SimpleHapticsController CurrentHapticsController { get; }
        HapticDeviceType CurrentHapticsControllerDeviceType { get; }
        uint ThreadId { get; }
    }
}
