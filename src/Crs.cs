/*
 * Converts points and world-file affines between a fixed table of MGA, WGS84 UTM south, lat/long
 * and Web Mercator systems, and derives an EPSG code from WKT text. Crs instances come from a
 * static table that is built once, looked up by Get and listed by Targets and Sources. To passes a
 * point through latitude/longitude: it unprojects from the source kind, applies a Helmert shift
 * when exactly one side is GDA94, then projects into the destination kind. Convert sends nine
 * image points through To and fits a new affine with Fit.
 */
using System.Text.RegularExpressions;

namespace MCPlugIn;

// Projection maths for the coordinate systems a world file comes in: MGA zones 49-56, lat/long
// and Web Mercator. EPSG codes are read from OGC/ESRI WKT text.
// Transverse Mercator is the Krueger n-series; GDA94 and GDA2020 are bridged with the
// Helmert transformation.
public class Crs
{
    /// <summary>
    /// Kind decides how To reads and writes x,y: Geographic is x = longitude and y = latitude in
    /// degrees, Mga is any transverse Mercator grid (WGS84 UTM south too) and needs Zone, and
    /// WebMercator is spherical on radius a.
    /// </summary>
    public enum Kinds { Geographic, Mga, WebMercator }
    public enum Datums { GDA94, GDA2020, WGS84 }

    public int Epsg;
    public string Name = null!;
    public Kinds Kind;
    public Datums Datum;
    public int Zone;

    /// <summary>
    /// Semi-major axis in metres and flattening, then the standard UTM/MGA scale factor, false
    /// easting, southern-hemisphere false northing, and radians per degree.
    /// </summary>
    private const double a = 6378137.0;
    private const double f = 0.003352810681182319;
    private const double k0 = 0.9996;
    private const double FE = 500000;
    private const double FN = 10000000;
    private const double Deg = 0.017453292519943295;

    public override string ToString() => Name;

    /// <summary>
    /// Three grids for each zone from 49 to 56, plus four single systems, give 28 entries keyed by
    /// EPSG code.
    /// </summary>
    private static Dictionary<int, Crs> Build()
    {
        var m = new Dictionary<int, Crs>();
        for (int z = 49; z <= 56; z++)
        {
            m[7800 + z] = new Crs { Epsg = 7800 + z, Name = $"MGA2020 Zone {z} (EPSG {7800 + z})", Kind = Kinds.Mga, Datum = Datums.GDA2020, Zone = z };
            m[28300 + z] = new Crs { Epsg = 28300 + z, Name = $"MGA94 Zone {z} (EPSG {28300 + z})", Kind = Kinds.Mga, Datum = Datums.GDA94, Zone = z };
            m[32700 + z] = new Crs { Epsg = 32700 + z, Name = $"WGS84 UTM {z}S (EPSG {32700 + z})", Kind = Kinds.Mga, Datum = Datums.WGS84, Zone = z };
        }
        m[7844] = new Crs { Epsg = 7844, Name = "GDA2020 lat/long (EPSG 7844)", Kind = Kinds.Geographic, Datum = Datums.GDA2020 };
        m[4283] = new Crs { Epsg = 4283, Name = "GDA94 lat/long (EPSG 4283)", Kind = Kinds.Geographic, Datum = Datums.GDA94 };
        m[4326] = new Crs { Epsg = 4326, Name = "WGS84 lat/long (EPSG 4326)", Kind = Kinds.Geographic, Datum = Datums.WGS84 };
        m[3857] = new Crs { Epsg = 3857, Name = "Web Mercator (EPSG 3857)", Kind = Kinds.WebMercator, Datum = Datums.WGS84 };
        return m;
    }

    /// <summary>
    /// Get returns null for any code outside the table, for example 32656 or 0.
    /// </summary>
    private static readonly Dictionary<int, Crs> all = Build();
    public static Crs? Get(int epsg) => all.TryGetValue(epsg, out var c) ? c : null;

    // What MapCloud can project INTO: the MGA current and legacy grids.
    public static IEnumerable<Crs> Targets()
    {
        for (int z = 49; z <= 56; z++) yield return all[7800 + z];
        for (int z = 49; z <= 56; z++) yield return all[28300 + z];
    }

    // Everything a world file might be in.
    public static IEnumerable<Crs> Sources()
    {
        // Yields all 28 table entries exactly once: the 16 targets, the four systems without
        // zones, then the eight WGS84 UTM south zones.
        foreach (var c in Targets()) yield return c;
        yield return all[7844]; yield return all[4283]; yield return all[4326]; yield return all[3857];
        for (int z = 49; z <= 56; z++) yield return all[32700 + z];
    }

    /// <summary>
    /// Tests run from most to least specific and the first hit wins, so an explicit EPSG authority
    /// beats a recognised name; 0 means unrecognised.
    /// </summary>
    public static int EpsgFromText(string? s)
    {
        // An ID or AUTHORITY counts only when the text after it, trimmed of whitespace and then of
        // ']' characters, is empty: in ...AUTHORITY["EPSG","7856"]] the rest is "]", which trims
        // to nothing, while a nested datum AUTHORITY is followed by more text.
        if (string.IsNullOrEmpty(s)) return 0;
        // AUTHORITY["EPSG","32756"] / ID["EPSG",32756] - the LAST one is the projected CRS.
        foreach (Match m in Regex.Matches(s!, @"(?:ID|AUTHORITY)\[\s*""EPSG""\s*,\s*""?(\d+)""?\s*\]"))
            if (s!.Substring(m.Index + m.Length).Trim().Trim(']').Length == 0)
                return int.Parse(m.Groups[1].Value);
        // ArcGIS datum-specific names: "GDA2020_MGA_Zone_56", "GDA_1994_MGA_Zone_51".
        Match mga = Regex.Match(s!, @"(GDA[ _]?2020|GDA[ _]?1994|GDA[ _]?94)[^""]*?MGA[ _]zone[ _](\d+)", RegexOptions.IgnoreCase);
        // The lazy [^"]*? keeps both parts inside one quoted name: "GDA_1994_MGA_Zone_51" gives
        // 28300 + 51 = 28351, and "GDA2020_MGA_Zone_56" gives 7856.
        if (mga.Success)
        {
            int zone = int.Parse(mga.Groups[2].Value);
            return (mga.Groups[1].Value.Contains("2020") ? 7800 : 28300) + zone;
        }
        // ESRI WKT1 names like "WGS_1984_UTM_Zone_56S" carry no EPSG code, so derive it:
        Match utm = Regex.Match(s!, @"WGS[ _]?(?:19)?84[^""]*?UTM[ _]zone[ _](\d+)S", RegexOptions.IgnoreCase);
        // Only zones ending in S match, so "WGS_1984_UTM_Zone_56S" gives 32756 and a northern zone
        // falls through.
        if (utm.Success) return 32700 + int.Parse(utm.Groups[1].Value);
        if (Regex.IsMatch(s!, @"Pseudo[- ]Mercator|Web_Mercator|Popular Visualisation", RegexOptions.IgnoreCase)) return 3857;
        // The ^ anchors fire only when the whole text starts with GEOGCS, so an unrecognised
        // PROJCS whose nested GEOGCS names the datum is not taken for lat/long.
        if (Regex.IsMatch(s!, @"^\s*GEOGCS\[""GCS_GDA2020""|^\s*GEOGCS\[""GDA2020""", RegexOptions.IgnoreCase)) return 7844;
        if (Regex.IsMatch(s!, @"^\s*GEOGCS\[""GCS_GDA_1994""|^\s*GEOGCS\[""GDA94""", RegexOptions.IgnoreCase)) return 4283;
        if (Regex.IsMatch(s!, @"^\s*GEOGCS\[""(GCS_)?WGS[ _]?(19)?84""", RegexOptions.IgnoreCase)) return 4326;
        return 0;
    }

    private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));
    private static double Asinh(double x) => Math.Log(x + Math.Sqrt(x * x + 1));

    // Krueger series constants.
    private static readonly double n = 0.0016792203946287448; // f/(2-f)
    /// <summary>
    /// Eccentricity squared, then A, the rectifying radius that scales the unitless xi and eta into
    /// metres; alpha holds the six forward Krueger coefficients and beta the six inverse ones.
    /// </summary>
    private static readonly double e2 = 0.006694380022900787;
    private static readonly double e = Math.Sqrt(e2);
    private static readonly double Arect = a / (1 + n) * (1 + n * n / 4 + Math.Pow(n, 4) / 64 + Math.Pow(n, 6) / 256);
    private static readonly double[] alpha = {
        n/2 - 2*n*n/3 + 5*Math.Pow(n,3)/16 + 41*Math.Pow(n,4)/180 - 127*Math.Pow(n,5)/288 + 7891*Math.Pow(n,6)/37800,
        13*n*n/48 - 3*Math.Pow(n,3)/5 + 557*Math.Pow(n,4)/1440 + 281*Math.Pow(n,5)/630 - 1983433*Math.Pow(n,6)/1935360,
        61*Math.Pow(n,3)/240 - 103*Math.Pow(n,4)/140 + 15061*Math.Pow(n,5)/26880 + 167603*Math.Pow(n,6)/181440,
        49561*Math.Pow(n,4)/161280 - 179*Math.Pow(n,5)/168 + 6601661*Math.Pow(n,6)/7257600,
        34729*Math.Pow(n,5)/80640 - 3418889*Math.Pow(n,6)/1995840,
        212378941*Math.Pow(n,6)/319334400 };
    private static readonly double[] beta = {
        n/2 - 2*n*n/3 + 37*Math.Pow(n,3)/96 - Math.Pow(n,4)/360 - 81*Math.Pow(n,5)/512 + 96199*Math.Pow(n,6)/604800,
        n*n/48 + Math.Pow(n,3)/15 - 437*Math.Pow(n,4)/1440 + 46*Math.Pow(n,5)/105 - 1118711*Math.Pow(n,6)/3870720,
        17*Math.Pow(n,3)/480 - 37*Math.Pow(n,4)/840 - 209*Math.Pow(n,5)/4480 + 5569*Math.Pow(n,6)/90720,
        4397*Math.Pow(n,4)/161280 - 11*Math.Pow(n,5)/504 - 830251*Math.Pow(n,6)/7257600,
        4583*Math.Pow(n,5)/161280 - 108847*Math.Pow(n,6)/3991680,
        20648693*Math.Pow(n,6)/638668800 };

    private static void TmForward(double lat, double lon, int zone, out double E, out double N)
    {
        // The central meridian is zone * 6 - 183 degrees: zone 56 gives 153 and zone 49 gives 111.
        double lat1 = lat * Deg, lon1 = (lon - (zone * 6 - 183)) * Deg;
        double t = Math.Sinh(Atanh(Math.Sin(lat1)) - e * Atanh(e * Math.Sin(lat1)));
        double xi0 = Math.Atan2(t, Math.Cos(lon1));
        double eta0 = Asinh(Math.Sin(lon1) / Math.Sqrt(t * t + Math.Cos(lon1) * Math.Cos(lon1)));
        double xi = xi0, eta = eta0;
        for (int j = 1; j <= 6; j++)
        {
            xi += alpha[j - 1] * Math.Sin(2 * j * xi0) * Math.Cosh(2 * j * eta0);
            eta += alpha[j - 1] * Math.Cos(2 * j * xi0) * Math.Sinh(2 * j * eta0);
        }
        // FN is added for every point, so the equator maps to N = 10,000,000 and southern points
        // lie below it; a point on the central meridian has eta 0 and so E = 500,000.
        E = FE + k0 * Arect * eta;
        N = FN + k0 * Arect * xi;
    }

    private static void TmInverse(double E, double N, int zone, out double lat, out double lon)
    {
        // Undoes the scaling and false origin of TmForward, then removes the six beta terms to
        // reach xi0 and eta0.
        double xi = (N - FN) / (k0 * Arect), eta = (E - FE) / (k0 * Arect);
        double xi0 = xi, eta0 = eta;
        for (int j = 1; j <= 6; j++)
        {
            xi0 -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            eta0 -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        double sinhEta = Math.Sinh(eta0), cosXi = Math.Cos(xi0);
        double t = Math.Sin(xi0) / Math.Sqrt(sinhEta * sinhEta + cosXi * cosXi);
        double lon1 = Math.Atan2(sinhEta, cosXi);
        double tau = t;
        // Newton iteration for tau = tan(latitude), starting from the conformal value t; it stops
        // after 10 steps or once a correction falls below 1e-14.
        for (int i = 0; i < 10; i++)
        {
            double sh = Math.Sinh(e * Atanh(e * tau / Math.Sqrt(1 + tau * tau)));
            double tauHat = tau * Math.Sqrt(1 + sh * sh) - sh * Math.Sqrt(1 + tau * tau);
            double d = (t - tauHat) / Math.Sqrt(1 + tauHat * tauHat)
                       * (1 + (1 - e2) * tau * tau) / ((1 - e2) * Math.Sqrt(1 + tau * tau));
            tau += d;
            if (Math.Abs(d) < 1e-14) break;
        }
        lat = Math.Atan(tau) / Deg;
        lon = lon1 / Deg + (zone * 6 - 183);
    }

    // Geocentric Helmert. Forward (toGda2020) uses the GDA94->GDA2020 parameters,
    // inverse uses the same magnitudes negated.
    private static void Helmert(ref double lat, ref double lon, bool toGda2020)
    {
        double s = toGda2020 ? 1 : -1;
        double tx = 0.06155 * s, ty = -0.01087 * s, tz = -0.04019 * s, d = -9.9940e-9 * s;
        const double arcsec = 4.84813681109536e-6;
        double rx = -0.0394924 * arcsec * s, ry = -0.0327221 * arcsec * s, rz = -0.0328979 * arcsec * s;

        // Height above the ellipsoid is taken as 0 when forming geocentric X, Y, Z.
        double phi = lat * Deg, lam = lon * Deg;
        double nu = a / Math.Sqrt(1 - e2 * Math.Sin(phi) * Math.Sin(phi));
        double X = nu * Math.Cos(phi) * Math.Cos(lam);
        double Y = nu * Math.Cos(phi) * Math.Sin(lam);
        double Z = nu * (1 - e2) * Math.Sin(phi);

        double X2 = tx + (1 + d) * (X + rz * Y - ry * Z);
        double Y2 = ty + (1 + d) * (-rz * X + Y + rx * Z);
        double Z2 = tz + (1 + d) * (ry * X - rx * Y + Z);

        // Converts back to latitude with ten fixed-point iterations from the p(1 - e2) starting
        // guess; the shifted height is not kept.
        double p = Math.Sqrt(X2 * X2 + Y2 * Y2);
        double b = Math.Atan2(Z2, p * (1 - e2));
        for (int i = 0; i < 10; i++)
        {
            double nu2 = a / Math.Sqrt(1 - e2 * Math.Sin(b) * Math.Sin(b));
            b = Math.Atan2(Z2 + e2 * nu2 * Math.Sin(b), p);
        }
        lat = b / Deg;
        lon = Math.Atan2(Y2, X2) / Deg;
    }

    private static bool Is94(Datums d) => d == Datums.GDA94; // WGS84 is treated as GDA2020

    // ---------------- public API ----------------

    // Transform a point between any two systems.
    public void To(Crs dst, double x, double y, out double ox, out double oy)
    {
        // A null destination or the same EPSG code returns the input unchanged.
        if (dst == null || dst.Epsg == Epsg) { ox = x; oy = y; return; }

        double lat, lon;
        switch (Kind)
        {
            case Kinds.Geographic: lon = x; lat = y; break;
            case Kinds.WebMercator:
                lon = x / a / Deg;
                lat = (2 * Math.Atan(Math.Exp(y / a)) - Math.PI / 2) / Deg;
                break;
            default: TmInverse(x, y, Zone, out lat, out lon); break;
        }
        // The direction comes from the source: MGA94 to MGA2020 runs toGda2020 = true, and GDA2020
        // to WGS84 gets no shift.
        if (Is94(Datum) != Is94(dst.Datum)) Helmert(ref lat, ref lon, Is94(Datum));
        switch (dst.Kind)
        {
            case Kinds.Geographic: ox = lon; oy = lat; break;
            case Kinds.WebMercator:
                ox = a * lon * Deg;
                oy = a * Math.Log(Math.Tan(Math.PI / 4 + lat * Deg / 2));
                break;
            // Mga destinations project into dst.Zone, so a point can move between zones, for
            // example from MGA2020 zone 55 to zone 56 with no datum shift.
            default: TmForward(lat, lon, dst.Zone, out ox, out oy); break;
        }
    }

    // Rewrite a world file from one grid to another. Nine points across the image (corners,
    // edge midpoints and centre) are transformed, an affine is fitted to them by least squares
    // and the largest deviation from the fit is reported.
    public WorldFile Convert(WorldFile w, int cols, int rows, Crs dst, out double maxResidual)
    {
        var pts = new List<double[]>();
        // Image edge, middle and far edge in pixel units, because whole numbers address pixel
        // centres: cols = 1000 gives -0.5, 499.5 and 999.5.
        double[] ci = { -0.5, (cols - 1) / 2.0, cols - 0.5 };
        double[] cj = { -0.5, (rows - 1) / 2.0, rows - 0.5 };
        foreach (double ii in ci)
            foreach (double jj in cj)
            {
                double sx = w.A * ii + w.B * jj + w.C, sy = w.D * ii + w.E * jj + w.F;
                To(dst, sx, sy, out double dx, out double dy);
                pts.Add(new[] { ii, jj, dx, dy });
            }
        // fit dx = a1*i + a2*j + a3 (and dy likewise) by least squares via normal equations
        var fx = Fit(pts, 2);
        // Each pts row is {i, j, dx, dy}; Fit's second argument picks the target column, 2 for x
        // and 3 for y.
        var fy = Fit(pts, 3);
        maxResidual = 0;
        foreach (var p in pts)
        {
            double ex = fx[0] * p[0] + fx[1] * p[1] + fx[2] - p[2];
            double ey = fy[0] * p[0] + fy[1] * p[1] + fy[2] - p[3];
            // The residual is the Euclidean miss in destination units, which are metres for an MGA
            // grid.
            maxResidual = Math.Max(maxResidual, Math.Sqrt(ex * ex + ey * ey));
        }
        return new WorldFile { A = fx[0], B = fx[1], C = fx[2], D = fy[0], E = fy[1], F = fy[2], Path = w.Path};
    }

    // Fit with the pixel origin re-centred on the first point (px,py - first point); the
    // constant term is shifted back to the unshifted origin afterwards.
    private static double[] Fit(List<double[]> pts, int k)
    {
        double x0 = pts[0][0], y0 = pts[0][1];
        // Augmented 3x4 normal-equation matrix: the sum of r r^T on the left, and r times the
        // target in column 3.
        var m = new double[3, 4];
        foreach (var p in pts)
        {
            double[] r = { p[0] - x0, p[1] - y0, 1 };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) m[i, j] += r[i] * r[j];
                m[i, 3] += r[i] * p[k];
            }
        }
        // Gauss elimination
        for (int c = 0; c < 3; c++)
        {
            // Partial pivoting swaps in the row with the largest entry in column c.
            int best = c;
            for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[best, c])) best = r;
            for (int q = 0; q < 4; q++) (m[c, q], m[best, q]) = (m[best, q], m[c, q]);
            // Every other row, above and below, is cleared, so the left block ends up diagonal and
            // each unknown is its row's right side divided by its diagonal.
            for (int r = 0; r < 3; r++)
            {
                if (r == c) continue;
                double f = m[r, c] / m[c, c];
                for (int q = 0; q < 4; q++) m[r, q] -= f * m[c, q];
            }
        }
        double a = m[0, 3] / m[0, 0], b = m[1, 3] / m[1, 1], ex0 = m[2, 3] / m[2, 2];
        // dx = a (px-x0) + b (py-y0) + ex0  =>  dx = a*px + b*py + (ex0 - a*x0 - b*y0)
        return new[] { a, b, ex0 - a * x0 - b * y0 };
    }
}
