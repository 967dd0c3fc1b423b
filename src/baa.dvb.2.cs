internal partial class baa
{
    internal partial class dvb
    {
        internal static string FE() => nameof(FE);
        internal static string FI() => nameof(FI);
        internal static string FP() => nameof(FP);
        internal static string FY() => nameof(FY);
        internal static string Fd() => nameof(Fd);
        internal static string Fe() => nameof(Fe);
        internal static string Fh() => nameof(Fh);
        internal static string Fx() => nameof(Fx);
        internal static string Fy() => nameof(Fy);
        internal static string Fz() => nameof(Fz);
        internal static string aNF() => nameof(aNF);
        internal static string aNG() => nameof(aNG);
        internal static string aNH() => nameof(aNH);
        internal static string aNI() => nameof(aNI);
        internal static string aNJ() => nameof(aNJ);
        internal static string aNf() => nameof(aNf);
        internal static string aNg() => nameof(aNg);
        internal static string aNh() => nameof(aNh);
        internal static string aNi() => nameof(aNi);
        internal static string ajR() => nameof(ajR);
        internal static string ajV() => nameof(ajV);
        internal static string cW() => nameof(cW);
        internal static string cw() => nameof(cw);
        internal static string eB() => nameof(eB);
        // The key that verifies a lease is a PEM block, so this getter returns the PEM that SecurityProtocol holds.
        internal static string eC() => IntegratedManagement.Shared.SecurityProtocol.PublicKey;
        internal static string eD() => nameof(eD);
        internal static string eE() => nameof(eE);
        internal static string eF() => nameof(eF);
        internal static string eG() => nameof(eG);
        internal static string eH() => nameof(eH);
        internal static string ea() => nameof(ea);
        internal static string eb() => nameof(eb);
        internal static string ec() => nameof(ec);
        internal static string ed() => nameof(ed);
        internal static string ee() => nameof(ee);
        internal static string ef() => nameof(ef);
        internal static string eg() => nameof(eg);
        internal static string eh() => nameof(eh);
        internal static string ew() => nameof(ew);
        internal static string ex() => nameof(ex);
        internal static string fB() => nameof(fB);
        internal static string fC() => nameof(fC);
        internal static string fD() => nameof(fD);
        internal static string fE() => nameof(fE);
        internal static string fF() => nameof(fF);
        internal static string fG() => nameof(fG);
        internal static string fH() => nameof(fH);
        internal static string fI() => nameof(fI);
        internal static string fb() => nameof(fb);
        internal static string fc() => nameof(fc);
        internal static string fd() => nameof(fd);
        internal static string fe() => nameof(fe);
        internal static string ff() => nameof(ff);
        internal static string fg() => nameof(fg);
        internal static string fh() => nameof(fh);
        internal static string fi() => nameof(fi);
        internal static string apU() => nameof(apU);
        internal static string apW() => nameof(apW);
    }
}
