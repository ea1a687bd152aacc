/*
 * Enums shared by the receiver and both faces of the program, and the P/Invoke declarations of the
 * RTL-SDR driver library (rtlsdr.dll on Windows, librtlsdr.so elsewhere). No WPF types here.
 */
using System.Runtime.InteropServices;

namespace ValveRadioSdr;

// Tipo di chiavetta: l'ordine segue la tendina della barra in alto (V3, V4, Generica).
public enum RtlModel { V3, V4, Generic, V3Direct = V3 }

// Demodulazione: AM (inviluppo) o FM broadcast (discriminatore).
public enum Demod { AM, FM, Am = AM, Fm = FM }

public static class RtlNative
{
    const string Lib = "rtlsdr";

    [DllImport(Lib)] public static extern uint rtlsdr_get_device_count();
    [DllImport(Lib)] public static extern IntPtr rtlsdr_get_device_name(uint index);
    [DllImport(Lib)] public static extern int rtlsdr_get_device_usb_strings(uint index, byte[] manufact, byte[] product, byte[] serial);
    [DllImport(Lib)] public static extern int rtlsdr_open(out IntPtr dev, uint index);
    [DllImport(Lib)] public static extern int rtlsdr_close(IntPtr dev);
    [DllImport(Lib)] public static extern int rtlsdr_set_sample_rate(IntPtr dev, uint rate);
    [DllImport(Lib)] public static extern int rtlsdr_set_center_freq(IntPtr dev, uint freq);
    [DllImport(Lib)] public static extern int rtlsdr_set_freq_correction(IntPtr dev, int ppm);
    [DllImport(Lib)] public static extern int rtlsdr_set_tuner_gain_mode(IntPtr dev, int manual);
    [DllImport(Lib)] public static extern int rtlsdr_set_tuner_gain(IntPtr dev, int tenthsDb);
    [DllImport(Lib)] public static extern int rtlsdr_set_agc_mode(IntPtr dev, int on);
    [DllImport(Lib)] public static extern int rtlsdr_set_direct_sampling(IntPtr dev, int on);
    [DllImport(Lib)] public static extern int rtlsdr_reset_buffer(IntPtr dev);
    [DllImport(Lib)] public static extern int rtlsdr_read_sync(IntPtr dev, byte[] buf, int len, out int nRead);
}
