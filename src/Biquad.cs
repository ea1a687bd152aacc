/*
 * Second-order IIR section (RBJ audio EQ cookbook forms), direct form I. A coefficient call keeps
 * the filter's state, so a running stream does not click when a slider moves. 0 dB gives a = b,
 * which passes the signal unchanged.
 */
namespace ValveRadioSdr;

public sealed class Biquad
{
    double _b0 = 1, _b1, _b2, _a1, _a2;
    double _x1, _x2, _y1, _y2;

    public void Peak(double fs, double f, double q, double db)
    {
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * f / fs, al = Math.Sin(w) / (2 * q), c = Math.Cos(w);
        Set(1 + al * a, -2 * c, 1 - al * a, 1 + al / a, -2 * c, 1 - al / a);
    }

    public void LowShelf(double fs, double f, double db) => Shelf(fs, f, db, +1);
    public void HighShelf(double fs, double f, double db) => Shelf(fs, f, db, -1);

    // Filtri passa-basso e passa-alto per la catena del ricevitore.
    public void LowPass(double fs, double f, double q = 0.7071)
    {
        double w = 2 * Math.PI * f / fs, al = Math.Sin(w) / (2 * q), c = Math.Cos(w);
        Set((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + al, -2 * c, 1 - al);
    }

    public void HighPass(double fs, double f, double q = 0.7071)
    {
        double w = 2 * Math.PI * f / fs, al = Math.Sin(w) / (2 * q), c = Math.Cos(w);
        Set((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + al, -2 * c, 1 - al);
    }

    // s = +1 low shelf, -1 high shelf (slope 1).
    void Shelf(double fs, double f, double db, int s)
    {
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * f / fs, c = Math.Cos(w), al = Math.Sin(w) / Math.Sqrt(2), sq = 2 * Math.Sqrt(a) * al;
        Set(a * ((a + 1) - s * (a - 1) * c + sq), 2 * s * a * ((a - 1) - s * (a + 1) * c), a * ((a + 1) - s * (a - 1) * c - sq),
            (a + 1) + s * (a - 1) * c + sq, -2 * s * ((a - 1) + s * (a + 1) * c), (a + 1) + s * (a - 1) * c - sq);
    }

    void Set(double b0, double b1, double b2, double a0, double a1, double a2)
    { _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0; }

    public float Process(float x)
    {
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
        return (float)y;
    }
}
