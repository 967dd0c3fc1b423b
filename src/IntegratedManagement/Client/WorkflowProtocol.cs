/*
 * Keeps no state and adds no checks or conversion, so every call goes through to baa.dvb again and
 * the caller gets exactly the string that call returns.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// The hidden texts of the lease handshake (ClientApi.Handshake): baa.dvb under another name, so each
/// member hands on to the baa.dvb getter of the same name.
/// </summary>
internal static class WorkflowProtocol
{
    internal static string HG() => baa.dvb.HG();
    internal static string aDR() => baa.dvb.aDR();
    internal static string aDr() => baa.dvb.aDr();
    internal static string aDu() => baa.dvb.aDu();
    internal static string aNw() => baa.dvb.aNw();
    internal static string aOX() => baa.dvb.aOX();
    internal static string aOY() => baa.dvb.aOY();
    internal static string aOZ() => baa.dvb.aOZ();
    internal static string aOx() => baa.dvb.aOx();
    internal static string aOy() => baa.dvb.aOy();
    internal static string aOz() => baa.dvb.aOz();
    internal static string aoA() => baa.dvb.aoA();
    internal static string aoB() => baa.dvb.aoB();
    internal static string aoC() => baa.dvb.aoC();
    internal static string aoD() => baa.dvb.aoD();
    internal static string aoE() => baa.dvb.aoE();
    internal static string aoF() => baa.dvb.aoF();
    internal static string aoG() => baa.dvb.aoG();
    internal static string aoH() => baa.dvb.aoH();
    internal static string aoa() => baa.dvb.aoa();
    internal static string aob() => baa.dvb.aob();
    internal static string aoc() => baa.dvb.aoc();
    internal static string aod() => baa.dvb.aod();
    internal static string aoe() => baa.dvb.aoe();
    internal static string aof() => baa.dvb.aof();
    internal static string aog() => baa.dvb.aog();
    internal static string aoh() => baa.dvb.aoh();
    internal static string aoi() => baa.dvb.aoi();
    internal static string aoj() => baa.dvb.aoj();
    internal static string aok() => baa.dvb.aok();
    internal static string aol() => baa.dvb.aol();
    internal static string aom() => baa.dvb.aom();
    internal static string aon() => baa.dvb.aon();
    internal static string aoo() => baa.dvb.aoo();
    internal static string fH() => baa.dvb.fH();
    internal static string gH() => baa.dvb.gH();
    internal static string gI() => baa.dvb.gI();
    internal static string gh() => baa.dvb.gh();
}
