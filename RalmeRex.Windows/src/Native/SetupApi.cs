using System.Runtime.InteropServices;
using System.Text;

namespace RalmeRex.Windows.Native;

/// <summary>
/// setupapi.dll: enumeración de dispositivos por clase o por interfaz, con P/Invoke directo
/// a SetupDiGetClassDevs y compañía.
/// </summary>
internal static class SetupApi
{
    // DIGCF_PRESENT: solo los que el kernel ve enchufados en este momento.
    private const int DIGCF_PRESENT = 0x0000_0002;
    // DIGCF_ALLCLASSES: dispositivos de cualquier clase, sin filtrar por una guid concreta.
    private const int DIGCF_ALLCLASSES = 0x0000_0004;
    // DIGCF_DEVICEINTERFACE: la guid pasada es de una clase de interfaz, no de dispositivo.
    private const int DIGCF_DEVICEINTERFACE = 0x0000_0010;

    // Valores de SetupDiGetDeviceRegistryProperty (SPDRP_*) que se leen de cada dispositivo.
    public const int SPDRP_DEVICEDESC = 0x0000_0000;
    public const int SPDRP_SERVICE = 0x0000_0004;
    public const int SPDRP_FRIENDLYNAME = 0x0000_000C;

    // SetupDiOpenDevRegKey.
    private const int DICS_FLAG_GLOBAL = 0x0000_0001;
    private const int DIREG_DEV = 0x0000_0001;
    private const int KEY_READ = 0x0002_0019;

    /// <summary>INVALID_HANDLE_VALUE, en IntPtr.</summary>
    private static readonly nint InvalidHandle = new(-1);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(
        ref Guid classGuid, string? enumerator, nint parent, int flags);

    /// <summary>La misma función con la guid como puntero: Guid es un tipo valor y no admite
    /// NULL, así que este import es el que permite pasar NULL y enumerar todas las clases.</summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode,
        EntryPoint = "SetupDiGetClassDevsW")]
    private static extern nint SetupDiGetClassDevsAll(
        nint classGuid, string? enumerator, nint parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        nint set, nint devInfo, ref Guid guid, int index, ref SP_DEVICE_INTERFACE_DATA data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        nint set, ref SP_DEVICE_INTERFACE_DATA data,
        nint detail, int size, out int required, nint devInfo);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint set, int index, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint set, ref SP_DEVINFO_DATA data, char[] buffer, int size, out int required);

    /// <summary>Lee una propiedad de registro del dispositivo (descripción, nombre, servicio).</summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        nint set, ref SP_DEVINFO_DATA data, int property,
        out int regType, byte[]? buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiOpenDevRegKey(
        nint set, ref SP_DEVINFO_DATA data, int scope, int hwProfile, int keyType, int access);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    /// <summary>
    /// Rutas de símbolo de cada interfaz presente de una clase. Vacía si no hay ninguna o si
    /// la consulta falla.
    /// </summary>
    public static List<string> InterfacePaths(Guid interfaceClass)
    {
        var result = new List<string>();
        // DIGCF_DEVICEINTERFACE makes the guid count as an interface class. Without it the guid is
        // read as a setup class, and SetupDiEnumDeviceInterfaces finds no interfaces for it.
        nint set = SetupDiGetClassDevs(ref interfaceClass, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE, not zero. A failed query
        // gives an empty list rather than an exception.
        if (set == InvalidHandle)
        {
            return result;
        }

        // The device list belongs to this method and is destroyed in the finally, even when
        // enumeration throws.
        try
        {
            // cbSize has to be set before the first enumeration call. The same instance is then
            // reused for every index.
            var data = new SP_DEVICE_INTERFACE_DATA
            {
                cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>(),
            };

            // The loop stops at the first false return. That covers both the normal end of the
            // list and any failure, and neither raises an error.
            for (int index = 0;
                 SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceClass, index, ref data);
                 index++)
            {
                // Primera llamada para averiguar el tamaño necesario: falla con
                // ERROR_INSUFFICIENT_BUFFER y devuelve el tamaño en required.
                SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out int required, IntPtr.Zero);
                // If the sizing call reported no size, that interface is skipped instead of being
                // read into an empty buffer.
                if (required <= 0)
                {
                    continue;
                }

                // The buffer has exactly the reported size. It is unmanaged because the API writes
                // a variable-length structure into it.
                nint detail = Marshal.AllocHGlobal(required);
                try
                {
                    // cbSize de la cabecera fija (cbSize de 4 bytes + primer carácter UTF-16
                    // del DevicePath, con el relleno de la plataforma), no el tamaño total.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    // The cbSize written above is 8 on 64-bit and 6 on 32-bit. This is the fixed
                    // header size the API checks, not the length of the buffer.
                    if (SetupDiGetDeviceInterfaceDetail(set, ref data, detail, required, out _, IntPtr.Zero))
                    {
                        // DevicePath starts right after the 4-byte cbSize on both platforms, and
                        // it is null-terminated inside the required bytes.
                        string? path = Marshal.PtrToStringUni(detail + 4);
                        if (!string.IsNullOrEmpty(path))
                        {
                            result.Add(path);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return result;
    }

    /// <summary>
    /// Dispositivo USB presente, enumerado sin filtrar por interfaz.
    /// </summary>
    /// <param name="InstanceId">Ruta PnP del dispositivo (p. ej. "USB\VID_...&amp;PID_...\...").</param>
    /// <param name="Description">Nombre descriptivo, o la descripción del dispositivo si no lo hay.</param>
    /// <param name="Service">Servicio (driver) asociado; vacío si no consta.</param>
    /// <param name="InterfaceGuids">Guid de interfaz registradas en la clave del dispositivo.</param>
    public sealed record UsbDevice(
        string InstanceId,
        string Description,
        string Service,
        IReadOnlyList<Guid> InterfaceGuids);

    public static List<UsbDevice> UsbDevices()
    {
        var result = new List<UsbDevice>();
        // DIGCF_ALLCLASSES con el enumerador "USB": todos los dispositivos USB presentes.
        nint set = SetupDiGetClassDevsAll(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (set == InvalidHandle)
        {
            return result;
        }

        try
        {
            var info = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // The buffer holds 512 characters. A longer instance id makes the call fail, and that
            // device is skipped.
            var idBuffer = new char[512];

            for (int index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                if (!SetupDiGetDeviceInstanceId(set, ref info, idBuffer, idBuffer.Length, out int length))
                {
                    continue;
                }

                // The returned length counts the terminating null. A 22-character id reports 23,
                // so one is subtracted, and Math.Max keeps a zero length from going negative.
                string instanceId = new(idBuffer, 0, Math.Max(0, length - 1));

                // SPDRP_FRIENDLYNAME suele venir vacía; entonces vale el DeviceDesc.
                string description =
                    ReadStringProperty(set, ref info, SPDRP_FRIENDLYNAME) ??
                    ReadStringProperty(set, ref info, SPDRP_DEVICEDESC) ??
                    "";
                string service = ReadStringProperty(set, ref info, SPDRP_SERVICE) ?? "";

                // This list is empty when the device has no registry key or no interface guids in
                // it.
                var guids = InterfaceGuids(set, ref info);

                result.Add(new UsbDevice(instanceId, description, service, guids));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return result;
    }

    /// <summary>
    /// Propiedad del dispositivo como cadena Unicode. Se lee primero el tamaño con un buffer
    /// nulo, luego los bytes, y al final se quitan los nulos finales. Null si no hay valor.
    /// </summary>
    private static string? ReadStringProperty(nint set, ref SP_DEVINFO_DATA data, int property)
    {
        // This sizing call is expected to fail because no buffer is passed. Only the required size
        // it reports is used.
        SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, null, 0, out int required);
        if (required <= 0)
        {
            return null;
        }
        var buffer = new byte[required];
        if (!SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buffer, buffer.Length, out _))
        {
            return null;
        }
        // The registry bytes include the terminator, which is trimmed here. An empty result
        // becomes null so the ?? chain in the caller falls through to the next property.
        string value = Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Guid de interfaz del dispositivo, de su clave de registro: "DeviceInterfaceGUIDs"
    /// (multicadena o cadena) o, si no está, "DeviceInterfaceGUID". Las que no se puedan
    /// interpretar como guid se descartan.
    /// </summary>
    private static List<Guid> InterfaceGuids(nint set, ref SP_DEVINFO_DATA data)
    {
        var result = new List<Guid>();
        nint hkey = SetupDiOpenDevRegKey(set, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
        // A failed open may come back as INVALID_HANDLE_VALUE or as zero, so both are rejected.
        if (hkey == InvalidHandle || hkey == IntPtr.Zero)
        {
            return result;
        }

        // The SafeRegistryHandle takes ownership of hkey, so disposing the key closes it. Do not
        // close it separately as well.
        using (var key = Microsoft.Win32.RegistryKey.FromHandle(
                   new Microsoft.Win32.SafeHandles.SafeRegistryHandle(hkey, ownsHandle: true)))
        {
            var value = key.GetValue("DeviceInterfaceGUIDs");
            string[]? strings = value switch
            {
                string[] arr => arr,
                string single => [single],
                _ => null,
            };
            // The singular value is only consulted when the plural one is missing or has neither
            // string type.
            strings ??= (key.GetValue("DeviceInterfaceGUID") is string singleGuid) ? [singleGuid] : [];

            foreach (string text in strings)
            {
                // Entries that do not parse as guids are dropped without any error.
                if (Guid.TryParse(text, out Guid g))
                {
                    result.Add(g);
                }
            }
        }

        return result;
    }

#pragma warning disable S1144 // Se rellenan por la API y se pasan como ref.
    /// <summary>
    /// Field order and sizes must match the native struct. Reserved is pointer-sized, so the struct
    /// size differs between 32-bit and 64-bit, which is why cbSize comes from Marshal.SizeOf.
    /// </summary>
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public int cbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        public nint Reserved;
    }
#pragma warning restore S1144

#pragma warning disable S1144
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public nint Reserved;
    }
#pragma warning restore S1144
}
