/*
 * Converts the projected InputHapticsManager between managed objects and native interface pointers
 * for the WinRT interop layer, one object or whole arrays at a time. An attribute-based factory
 * builds the managed wrapper from an inspectable object reference. HapticsControllerOverrideToken
 * is a value type whose equality rests only on its long Value. A module initializer registers this
 * assembly with ComWrappersSupport when the module loads.
 */
using System;
using System.Runtime.CompilerServices;
using WinRT;
using WinRT.Interop;

namespace ABI.Windows.Devices.Haptics
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct InputHapticsManager
    {
        /// <summary>
        /// A null object yields a null reference. Otherwise the object is marshaled for the
        /// interface whose IID is IInputHapticsManagerMethods.IID, and DisposeMarshaler is the
        /// matching release.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Windows.Devices.Haptics.InputHapticsManager obj)
        {
            return obj is null ? null : global::WinRT.MarshalInspectable<global::Windows.Devices.Haptics.InputHapticsManager>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, IInputHapticsManagerMethods.IID, true);
        }
        /// <summary>
        /// There is no null check here. FromManaged calls this only for non-null objects, and the
        /// array marshaler calls it once per element.
        /// </summary>
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Windows.Devices.Haptics.InputHapticsManager obj)
        {
            return global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, IInputHapticsManagerMethods.IID, true);
        }
        /// <summary>
        /// A null reference maps to IntPtr.Zero, so callers can pass the result straight to native
        /// code.
        /// </summary>
        public static nint GetAbi(global::WinRT.IObjectReference value)
        {
            return value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : IntPtr.Zero;
        }
        public static global::Windows.Devices.Haptics.InputHapticsManager FromAbi(nint thisPtr)
        {
            return global::Windows.Devices.Haptics.InputHapticsManager.FromAbi(thisPtr);
        }
        /// <summary>
        /// Detach passes the native reference out of the marshaler to the caller, with DisposeAbi
        /// as its matching release. A null object gives IntPtr.Zero and allocates nothing.
        /// </summary>
        public static nint FromManaged(global::Windows.Devices.Haptics.InputHapticsManager obj)
        {
            return obj is not null ? CreateMarshaler2(obj).Detach() : IntPtr.Zero;
        }
        /// <summary>
        /// Each element is marshaled through CreateMarshaler2. The resulting array is released with
        /// DisposeMarshalerArray.
        /// </summary>
        public static global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.MarshalerArray CreateMarshalerArray(global::Windows.Devices.Haptics.InputHapticsManager[] array) => global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.GetAbiArray(box);
        /// <summary>
        /// Each native element is turned back into a managed object through FromAbi.
        /// </summary>
        public static global::Windows.Devices.Haptics.InputHapticsManager[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.FromAbiArray(box, FromAbi);
        public static void CopyAbiArray(global::Windows.Devices.Haptics.InputHapticsManager[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Each element goes through FromManaged, so null entries become zero pointers.
        /// DisposeAbiArray is the matching release for the returned buffer.
        /// </summary>
        public static unsafe (int length, IntPtr data) FromManagedArray(global::Windows.Devices.Haptics.InputHapticsManager[] array) => global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.FromManagedArray(array, (o) => FromManaged(o));
        public static void DisposeMarshaler(global::WinRT.IObjectReference value) { global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value); }
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.MarshalerArray array) { global::WinRT.MarshalInterfaceHelper<global::Windows.Devices.Haptics.InputHapticsManager>.DisposeMarshalerArray(array); }
        public static void DisposeAbi(nint abi) { global::WinRT.MarshalInspectable<object>.DisposeAbi(abi); }
        public static void DisposeAbiArray(object box) { global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box); }
    }

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class InputHapticsManagerRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Wraps the object reference carried by the inspectable, so the runtime can produce the
        /// managed InputHapticsManager type for a native object.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable)
        {
            return new global::Windows.Devices.Haptics.InputHapticsManager(inspectable.ObjRef);
        }
    }
}

namespace Windows.Devices.Haptics
{
    [global::WinRT.WindowsRuntimeType("Windows.Foundation.UniversalApiContract", "struct(Windows.Devices.Haptics.HapticsControllerOverrideToken;i8)")]
    [global::WinRT.WindowsRuntimeHelperType]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.StructTypeDetails<HapticsControllerOverrideToken, HapticsControllerOverrideToken>))]
    [global::Windows.Foundation.Metadata.ContractVersion(typeof(global::Windows.Foundation.UniversalApiContract), 1245184u)]
    public struct HapticsControllerOverrideToken : IEquatable<HapticsControllerOverrideToken>
    {
        public HapticsControllerOverrideToken(long _Value) => Value = _Value;
        public long Value;
        /// <summary>
        /// Two tokens are equal exactly when their Value fields match, for example new
        /// HapticsControllerOverrideToken(5) == new HapticsControllerOverrideToken(5) is true.
        /// GetHashCode hashes the same field, so equal tokens hash alike.
        /// </summary>
        public static bool operator ==(HapticsControllerOverrideToken x, HapticsControllerOverrideToken y) => x.Value == y.Value;
        public static bool operator !=(HapticsControllerOverrideToken x, HapticsControllerOverrideToken y) => !(x == y);
        public bool Equals(HapticsControllerOverrideToken other) => this == other;
        /// <summary>
        /// Returns false for null or for any object that is not a HapticsControllerOverrideToken.
        /// </summary>
        public override bool Equals(object obj) => obj is HapticsControllerOverrideToken other && this == other;
        public override int GetHashCode() => Value.GetHashCode();
    }
}

namespace WinRT
{
    internal static class ProjectionInitializer
    {
        /// <summary>
        /// The module initializer runs before other code in this module executes, so the assembly
        /// is registered before its projected types are marshaled.
        /// </summary>
        [ModuleInitializer]
        public static void InitalizeProjection() => ComWrappersSupport.RegisterProjectionAssembly(typeof(ProjectionInitializer).Assembly);
    }
}
