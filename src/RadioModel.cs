/*
 * Describes one cabinet style as plain data: MainWindow.ApplyModel copies these colours, styles
 * and layout values onto the cabinet, speaker, panel, knobs, dial and labels.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

// Ciò che cambia tra i modelli di apparecchio (faccia della scala, trama della manopola, materiale
// di mobile e cornice, macchie del materiale): dati, niente logica né percorsi di codice diversi.
public sealed class RadioModel
{
    public string Name { get; init; } = "";
    // Materiale del mobile.
    public CabinetMaterial Material { get; init; }
    public Color CabLight, CabMid, CabDark, Grain;
    public CornerRadius Radii;             // angoli del mobile
    /// <summary>
    /// Passed to Cabinet.Apply together with the material values.
    /// </summary>
    public int Seed = 1;                   // disposizione dei noduli nella venatura
    // Altoparlante: stile della griglia e colori.
    public SpeakerStyle Speaker;
    public Color SpkLight, SpkDark;
    public bool SpeakerLeft = true;        // true = altoparlante a sinistra
    /// <summary>
    /// Used as the star width of the speaker's column; the other column stays 1*.
    /// </summary>
    public double SpeakerRatio = 1.0;      // larghezza colonna altoparlante vs colonna scala+manopole (1 = eguale)
    // Scala e manopole.
    public Color PanelLight, PanelDark, Frame;
    public Color KnobLight, KnobMid, KnobDark, KnobPointer;
    public Color FaceTop, FaceBottom, Ink, Lamp, Label;
    /// <summary>
    /// When false, ApplyModel collapses the eye.
    /// </summary>
    public bool MagicEye;
}
