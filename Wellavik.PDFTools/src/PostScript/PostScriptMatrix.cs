namespace Wellavik.PDFTools.PostScript;

/// <summary>affine 2x3-Matrix in PDF/PostScript-Konvention: ein Punkt wird abgebildet auf
/// x' = A*x + C*y + E, y' = B*x + D*y + F</summary>
internal readonly struct PostScriptMatrix
{
    /// <summary>
    /// The arguments follow the PDF operand order a b c d e f, as in the cm operator.
    /// </summary>
    public PostScriptMatrix(double a, double b, double c, double d, double e, double f)
    {
        A = a;
        B = b;
        C = c;
        D = d;
        E = e;
        F = f;
    }

    /// <summary>Skalierung entlang x</summary>
    public double A { get; }
    /// <summary>Dreh-/Scheranteil von x nach y</summary>
    public double B { get; }
    /// <summary>Dreh-/Scheranteil von y nach x</summary>
    public double C { get; }
    /// <summary>Skalierung entlang y</summary>
    public double D { get; }
    /// <summary>horizontale Verschiebung</summary>
    public double E { get; }
    /// <summary>vertikale Verschiebung</summary>
    public double F { get; }

    /// <summary>die Einheitsmatrix</summary>
    public static PostScriptMatrix Identity => new PostScriptMatrix(1, 0, 0, 1, 0, 0);

    /// <summary>wendet die Matrix auf einen Punkt an</summary>
    public (double X, double Y) Apply(double x, double y) =>
        (A * x + C * y + E, B * x + D * y + F);

    /// <summary>verkettet die Matrizen: zuerst wird diese Matrix angewandt, danach
    /// <paramref name="outer"/></summary>
    public PostScriptMatrix Then(PostScriptMatrix outer) => new PostScriptMatrix(
            A * outer.A + B * outer.C, A * outer.B + B * outer.D,
            C * outer.A + D * outer.C, C * outer.B + D * outer.D,
            E * outer.A + F * outer.C + outer.E, E * outer.B + F * outer.D + outer.F);

    /// <summary>der mittlere Skalierungsbetrag (Wurzel aus dem Betrag der Determinante)</summary>
    public double ScaleMagnitude => Math.Sqrt(Math.Abs(A * D - B * C));

    /// <summary>eine reine Translation</summary>
    public static PostScriptMatrix Translate(double tx, double ty) =>
        new PostScriptMatrix(1, 0, 0, 1, tx, ty);

    /// <summary>eine reine Skalierung</summary>
    public static PostScriptMatrix Scale(double sx, double sy) =>
        new PostScriptMatrix(sx, 0, 0, sy, 0, 0);

    /// <summary>eine reine Drehung um <paramref name="degrees"/> Grad gegen den Uhrzeigersinn
    /// (PostScript-Konvention)</summary>
    public static PostScriptMatrix Rotate(double degrees)
    {
        // Positive degrees turn counter-clockwise: Rotate(90) maps (1, 0) to (0, 1).
        var rad = degrees * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        // The order cos, sin, -sin, cos matches the PostScript rotate operator.
        return new PostScriptMatrix(cos, sin, -sin, cos, 0, 0);
    }

    /// <summary>die Inverse — eine singulaere Matrix fuehrt wie der PostScript-Fehler
    /// <c>undefinedresult</c> zu einer <see cref="InvalidDataException"/></summary>
    public PostScriptMatrix Invert()
    {
        var determinant = A * D - B * C;
        // The 1e-12 tolerance also treats nearly singular matrices as singular. Scale(1e-7, 1e-7)
        // has determinant 1e-14 and throws.
        if (Math.Abs(determinant) < 1e-12)
        {
            throw new InvalidDataException("PostScript: undefinedresult (singulaere Matrix).");
        }
        var invDet = 1.0 / determinant;
        var ia = D * invDet;
        var ib = -B * invDet;
        var ic = -C * invDet;
        var id = A * invDet;
        // The translation is the negated offset mapped through the inverse linear part. Example:
        // Scale(2, 4) with E 10 inverts to ia 0.5 and ie -5.
        var ie = -(E * ia + F * ic);
        var iff = -(E * ib + F * id);
        return new PostScriptMatrix(ia, ib, ic, id, ie, iff);
    }
}
