/*
 * The cabinet models offered in the top bar. Each differs in material, speaker style, side and
 * width, colours and whether it has a magic eye; MainWindow.ApplyModel copies them onto the controls.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// Material chooses which texture branch CabinetControl.OnRender draws: grain, mottling or sheen.
/// </summary>
public enum CabinetMaterial { Wood, Bakelite, Lacquer }
public enum SpeakerStyle { Cloth, Slats, Grille }

public static class RadioModels
{
    /// <summary>
    /// C splits a packed ARGB value into its bytes, alpha first. For example, 0x80102030 gives A
    /// 128, R 16, G 32, B 48.
    /// </summary>
    static Color C(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static readonly List<RadioModel> All = new()
    {
        new RadioModel
        {
            // A single CornerRadius value rounds all four corners alike. The four-value form used
            // by the second model lists top-left, top-right, bottom-right and bottom-left, which
            // gives it a domed top and tighter bottom corners.
            Name = "Noce 1955", Material = CabinetMaterial.Wood, Seed = 7,
            CabLight = C(0xFF9A6436), CabMid = C(0xFF6E4220), CabDark = C(0xFF3C2210), Grain = C(0xFF2A160A), Radii = new CornerRadius(18),
            Speaker = SpeakerStyle.Cloth, SpkLight = C(0xFFC8B48C), SpkDark = C(0xFF7A6648), SpeakerLeft = true, SpeakerRatio = 1.0,
            PanelLight = C(0xFF5A3A1E), PanelDark = C(0xFF2E1C0E), Frame = C(0xFFD0A860),
            KnobLight = C(0xFFF0E6D0), KnobMid = C(0xFFB8A888), KnobDark = C(0xFF6A5E48), KnobPointer = C(0xFF3A2A18),
            FaceTop = C(0xFFF4E8C8), FaceBottom = C(0xFFD8C498), Ink = C(0xFF3A2616), Lamp = C(0xFFFFC060), Label = C(0xFFE8D4A8), MagicEye = true,
        },
        new RadioModel
        {
            Name = "Bachelite 1948", Material = CabinetMaterial.Bakelite, Seed = 3,
            CabLight = C(0xFF6A3A24), CabMid = C(0xFF42200F), CabDark = C(0xFF1E0C04), Grain = C(0xFF120602), Radii = new CornerRadius(60, 60, 14, 14),
            Speaker = SpeakerStyle.Slats, SpkLight = C(0xFF5A3220), SpkDark = C(0xFF180A04), SpeakerLeft = false, SpeakerRatio = 0.8,
            PanelLight = C(0xFF4A2616), PanelDark = C(0xFF1E0C04), Frame = C(0xFFC8A870),
            KnobLight = C(0xFF6A3A24), KnobMid = C(0xFF42200F), KnobDark = C(0xFF1E0C04), KnobPointer = C(0xFFE8D8B0),
            FaceTop = C(0xFFEFE4C4), FaceBottom = C(0xFFCDB888), Ink = C(0xFF402010), Lamp = C(0xFFFFB050), Label = C(0xFFD8C090), MagicEye = false,
        },
        new RadioModel
        {
            Name = "Laccato 1962", Material = CabinetMaterial.Lacquer, Seed = 11,
            CabLight = C(0xFFE8E0D0), CabMid = C(0xFFC8BCA8), CabDark = C(0xFF8C8070), Grain = C(0xFF706050), Radii = new CornerRadius(8),
            Speaker = SpeakerStyle.Grille, SpkLight = C(0xFFD8D8D0), SpkDark = C(0xFF505048), SpeakerLeft = true, SpeakerRatio = 0.7,
            PanelLight = C(0xFF404040), PanelDark = C(0xFF181818), Frame = C(0xFFE0E0E0),
            KnobLight = C(0xFFFFFFFF), KnobMid = C(0xFFD0D0D0), KnobDark = C(0xFF808080), KnobPointer = C(0xFFC02020),
            FaceTop = C(0xFF20303A), FaceBottom = C(0xFF101820), Ink = C(0xFFE0F0F0), Lamp = C(0xFF90E0FF), Label = C(0xFFE8E8E8), MagicEye = true,
        },
    };
}
