/*
 * Exposes the Windows Runtime input haptics manager to .NET as a class that wraps a native object
 * reference. Instance members pass each call through the reference held in _inner to the ABI
 * method helpers. Static members go through a cached reference to the activation factory's statics
 * interface, which is fetched again whenever the cached one belongs to another context. Equality
 * and hashing compare the native pointer, so two wrappers around one native object count as equal.
 * Per-instance dictionaries used by the interop layer are created on first use with a
 * compare-and-swap, so concurrent first calls end up sharing one dictionary.
 */
using System;
using WinRT;

namespace Windows.Devices.Haptics
{
    /// <summary>
    /// Managed shape of the statics interface, listing only two of the four statics the class
    /// exposes. The class's static methods call the ABI helpers directly rather than going through
    /// this interface.
    /// </summary>
    [global::WinRT.WindowsRuntimeType("Windows.Foundation.UniversalApiContract")]
    [global::System.Runtime.InteropServices.Guid("7BB40F77-E187-5322-844E-AA58223C281A")]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Haptics.IInputHapticsManagerStatics))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Windows.Foundation.UniversalApiContract), 1245184)]
    internal interface IInputHapticsManagerStatics
    {
        bool IsSupported();

        bool IsHapticDevicePresent();
    }

    [global::WinRT.WindowsRuntimeType("Windows.Foundation.UniversalApiContract")]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Windows.Foundation.UniversalApiContract), 1245184)]
    [global::WinRT.ProjectedRuntimeClass(typeof(global::Windows.Devices.Haptics.IInputHapticsManager))]
    [global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Haptics.InputHapticsManager))]
    [global::ABI.Windows.Devices.Haptics.InputHapticsManagerRcwFactoryAttribute]
    public sealed partial class InputHapticsManager : global::System.Runtime.InteropServices.ICustomQueryInterface, global::WinRT.IWinRTObject, global::System.Runtime.InteropServices.IDynamicInterfaceCastable, global::System.Runtime.InteropServices.Marshalling.IUnmanagedVirtualMethodTableProvider
    {
        /// <summary>
        /// CompareExchange stores the new dictionary only if the field is still null. If another
        /// thread got there first, its dictionary stays in place and is returned, and the one built
        /// here is dropped.
        /// </summary>
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> MakeQueryInterfaceCache() { _ = global::System.Threading.Interlocked.CompareExchange(ref _queryInterfaceCache, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference>(), null); return _queryInterfaceCache; }
        /// <summary>
        /// Reads the field first, so MakeQueryInterfaceCache runs only while no dictionary exists
        /// yet.
        /// </summary>
        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, global::WinRT.IObjectReference> global::WinRT.IWinRTObject.QueryInterfaceCache { get => _queryInterfaceCache ?? MakeQueryInterfaceCache(); }
        /// <summary>
        /// Same lazy, race-tolerant creation as the query-interface cache, here for arbitrary
        /// per-type data kept by the interop layer.
        /// </summary>
        private global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> MakeAdditionalTypeData() { _ = global::System.Threading.Interlocked.CompareExchange(ref _additionalTypeData, new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object>(), null); return _additionalTypeData; }
        global::System.Collections.Concurrent.ConcurrentDictionary<global::System.RuntimeTypeHandle, object> global::WinRT.IWinRTObject.AdditionalTypeData { get => _additionalTypeData ?? MakeAdditionalTypeData(); }
        /// <summary>
        /// Every instance call below passes this reference, which is simply _inner. The instance
        /// interface is therefore queried once, in the constructor, not on every call.
        /// </summary>
        private global::WinRT.IObjectReference _objRef_global__Windows_Devices_Haptics_IInputHapticsManager => _inner;
        /// <summary>
        /// Pointer used for identity: ==, Equals and GetHashCode all compare this value.
        /// </summary>
        private nint ThisPtr => _inner?.ThisPtr ?? ((global::WinRT.IWinRTObject)this).NativeObject.ThisPtr;
        public static global::Windows.Devices.Haptics.InputHapticsManager FromAbi(nint thisPtr)
        {
            // A zero native pointer becomes a null wrapper without calling into the marshaller.
            if (thisPtr == default)
            {
                return null;
            }
            // Otherwise MarshalInspectable produces the managed object for the pointer.
            return WinRT.MarshalInspectable<global::Windows.Devices.Haptics.InputHapticsManager>.FromAbi(thisPtr);
        }

        /// <summary>
        /// Looks up the activation factory by runtime class name on every call, with nothing cached
        /// here, and returns it as the requested interface I.
        /// </summary>
        public static I As<I>()
        {
            return ActivationFactory.Get("Windows.Devices.Haptics.InputHapticsManager").AsInterface<I>();
        }
        internal InputHapticsManager(WinRT.IObjectReference objRef)
        {
            // Queries objRef for the instance interface IID and keeps the result, not objRef
            // itself, in _inner.
            _inner = objRef.As(ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.IID);
        }
        /// <summary>
        /// A null wrapper counts as pointer 0, so null == null is true and null never equals a
        /// wrapper with a live pointer. Two wrappers are equal exactly when their native pointers
        /// match.
        /// </summary>
        public static bool operator ==(InputHapticsManager x, InputHapticsManager y) => (x?.ThisPtr ?? default) == (y?.ThisPtr ?? default);
        public static bool operator !=(InputHapticsManager x, InputHapticsManager y) => !(x == y);
        public bool Equals(InputHapticsManager other) => this == other;
        public override bool Equals(object obj) => obj is InputHapticsManager that && this == that;
        /// <summary>
        /// Hashes the same pointer that == compares, so equal wrappers hash alike.
        /// </summary>
        public override int GetHashCode() => ThisPtr.GetHashCode();
        bool global::WinRT.IWinRTObject.HasUnwrappableNativeObject => true;
        global::WinRT.IObjectReference global::WinRT.IWinRTObject.NativeObject => _inner;

        /// <summary>
        /// Each Try method forwards its arguments unchanged and returns the boolean the native
        /// method reports. No range checks on the waveform values, intensity, count or durations
        /// happen on the managed side.
        /// </summary>
        public bool TrySendHapticWaveform(ushort waveform, ushort waveformFallback)
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.TrySendHapticWaveform(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, waveform, waveformFallback);
        }
        public bool TrySendHapticWaveform(ushort waveform, ushort waveformFallback, double intensity)
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.TrySendHapticWaveform(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, waveform, waveformFallback, intensity);
        }
        public bool TrySendHapticWaveformForDuration(ushort waveform, ushort waveformFallback, double intensity, global::System.TimeSpan playDuration)
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.TrySendHapticWaveformForDuration(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, waveform, waveformFallback, intensity, playDuration);
        }
        public bool TrySendHapticWaveformForPlayCount(ushort waveform, ushort waveformFallback, double intensity, int playCount, global::System.TimeSpan replayPauseInterval)
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.TrySendHapticWaveformForPlayCount(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, waveform, waveformFallback, intensity, playCount, replayPauseInterval);
        }
        public bool TryStopFeedback()
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.TryStopFeedback(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager);
        }
        /// <summary>
        /// The token returned here is of the type ClearOverrideHapticsController takes.
        /// </summary>
        public global::Windows.Devices.Haptics.HapticsControllerOverrideToken SetOverrideHapticsController(global::Windows.Devices.Haptics.HapticDeviceType deviceType, global::Windows.Devices.Haptics.SimpleHapticsController controller)
        {
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.SetOverrideHapticsController(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, deviceType, controller);
        }
        public void ClearOverrideHapticsController(global::Windows.Devices.Haptics.HapticsControllerOverrideToken token)
        {
            ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.ClearOverrideHapticsController(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager, token);
        }
        /// <summary>
        /// These properties query the native object on each read; nothing is cached in the wrapper.
        /// </summary>
        public global::Windows.Devices.Haptics.SimpleHapticsController CurrentHapticsController
        {
            get
            {
                return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.get_CurrentHapticsController(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager);
            }
        }
        public global::Windows.Devices.Haptics.HapticDeviceType CurrentHapticsControllerDeviceType
        {
            get
            {
                return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.get_CurrentHapticsControllerDeviceType(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager);
            }
        }
        /// <summary>
        /// Has the same uint type as the parameter of TryGetForThread.
        /// </summary>
        public uint ThreadId
        {
            get
            {
                return ABI.Windows.Devices.Haptics.IInputHapticsManagerMethods.get_ThreadId(_objRef_global__Windows_Devices_Haptics_IInputHapticsManager);
            }
        }
        /// <summary>
        /// All four static methods read the statics reference through the property below, so each
        /// call gets a reference valid for the caller's current context.
        /// </summary>
        public static bool IsSupported()
        {
            var _obj = InputHapticsManager._objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics;
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerStaticsMethods.IsSupported(_obj);
        }

        public static bool IsHapticDevicePresent()
        {
            var _obj = InputHapticsManager._objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics;
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerStaticsMethods.IsHapticDevicePresent(_obj);
        }

        public static global::Windows.Devices.Haptics.InputHapticsManager GetForCurrentThread()
        {
            var _obj = InputHapticsManager._objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics;
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerStaticsMethods.GetForCurrentThread(_obj);
        }

        /// <summary>
        /// The parameter named ThreadId is passed straight through; the native method supplies the
        /// result.
        /// </summary>
        public static global::Windows.Devices.Haptics.InputHapticsManager TryGetForThread(uint ThreadId)
        {
            var _obj = InputHapticsManager._objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics;
            return ABI.Windows.Devices.Haptics.IInputHapticsManagerStaticsMethods.TryGetForThread(_obj, ThreadId);
        }

        private static global::WinRT.IObjectReference _objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics
        {
            get
            {
                // Copies the field into a local once, so the null check and the context check both
                // look at the same object.
                var objRef = ___objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics;
                // The stored reference is reused only while it belongs to the current COM context.
                if (objRef is not null && objRef.IsInCurrentContext)
                {
                    return objRef;
                }
                // On first use, or after a context change, a fresh reference is fetched and
                // stored. There is no lock, so concurrent callers may each fetch one, and the last
                // write remains.
                return ___objRef_global__Windows_Devices_Haptics_IInputHapticsManagerStatics = ActivationFactory.Get("Windows.Devices.Haptics.InputHapticsManager", ABI.Windows.Devices.Haptics.IInputHapticsManagerStaticsMethods.IID);
            }
        }

        /// <summary>
        /// Always false, so the first test in GetInterface reduces to the IInspectable comparison.
        /// </summary>
        private bool IsOverridableInterface(global::System.Guid iid) => false;

        global::System.Runtime.InteropServices.CustomQueryInterfaceResult global::System.Runtime.InteropServices.ICustomQueryInterface.GetInterface(ref global::System.Guid iid, out nint ppv)
        {
            ppv = default;
            // Requests for IInspectable return NotHandled so the runtime's default handling
            // answers them instead of the native object.
            if (IsOverridableInterface(iid) || global::WinRT.Interop.IID.IID_IInspectable == iid)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
            }

            // TryAs returns an HRESULT. Any non-negative value means success, and ppv then holds
            // the native interface pointer.
            if (((global::WinRT.IWinRTObject)this).NativeObject.TryAs(iid, out ppv) >= 0)
            {
                return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.Handled;
            }

            // A failed query also returns NotHandled, leaving the lookup to the runtime.
            return global::System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
        }
    }
}
