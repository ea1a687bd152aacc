/*
 * The valve radio's bands and the station names printed on its dial. LoadStations reads
 * stations.csv ("kHz,Name" a line; '#' starts a comment); a missing file or a bad line is skipped,
 * so the radio still starts. No WPF types here.
 */
// La radio a valvole chiama Mode cio' che il ricevitore chiama Demod: e' lo stesso tipo.
global using Mode = ValveRadioSdr.Demod;
using System.Globalization;

namespace ValveRadioSdr;

// Una gamma della scala: limiti, griglia di sintonia, passo della rotella e corsa della manopola.
public sealed class Band
{
    public string Name { get; init; } = "";
    public double Min { get; init; }
    public double Max { get; init; }
    public double Snap { get; init; }
    public double Step { get; init; }
    public double Sweep { get; init; }     // gradi della manopola per l'intera gamma
    public Mode Mode { get; init; }
}

public sealed record Station(double Hz, string Name);

public static class BandPlan
{
    // Onde lunghe, medie, corte e FM, come sulla scala di un apparecchio d'epoca.
    public static readonly Band[] All =
    {
        new() { Name = "L", Min = 150e3, Max = 285e3, Snap = 9e3, Step = 9e3, Sweep = 540, Mode = Mode.Am },
        new() { Name = "M", Min = 522e3, Max = 1620e3, Snap = 9e3, Step = 9e3, Sweep = 1080, Mode = Mode.Am },
        new() { Name = "K", Min = 5.9e6, Max = 12.1e6, Snap = 5e3, Step = 5e3, Sweep = 1800, Mode = Mode.Am },
        new() { Name = "U", Min = 87.5e6, Max = 108e6, Snap = 50e3, Step = 100e3, Sweep = 1440, Mode = Mode.Fm },
    };

    public static List<Station> LoadStations(string path)
    {
        var list = new List<Station>();
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                var s = line.Trim();
                if (s.Length == 0 || s.StartsWith('#')) continue;
                int c = s.IndexOf(',');
                if (c > 0 && double.TryParse(s[..c], NumberStyles.Float, CultureInfo.InvariantCulture, out double khz) && khz > 0 && s[(c + 1)..].Trim().Length > 0)
                    list.Add(new Station(khz * 1e3, s[(c + 1)..].Trim()));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return list;
    }
}
