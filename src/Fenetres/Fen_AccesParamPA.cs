/*
 * Admin-code dialog whose expected code comes from the loaded licence string: its last eight
 * characters in reverse order.
 */
using System.Windows.Forms;
using ZalriTix.Commun;
namespace ZalriTix.Fenetres {
public class Fen_AccesParamPA : FenetreAccesParam {
public Fen_AccesParamPA() : base("Saisie code admin") {
}
protected override string MotDePasseAttendu() {
string licence = Globales.MaChaineLicence ?? "";
// A licence of eight characters or fewer is reversed whole. For example, ABCDEFGHIJ keeps CDEFGHIJ
// and the loop yields JIHGFEDC; a null licence yields an empty code.
string huit = licence.Length > 8 ? licence.Substring(licence.Length - 8) : licence;
var c = new char[huit.Length];
for (int i = 0; i < c.Length; i++)
c[i] = huit[c.Length - 1 - i];
return new string(c);
}
protected override string MessageIndisponible { get { return "Aucun code admin n'est disponible : aucune licence n'est chargée."; } }
public static bool Ouvre(IWin32Window parent) {
return FenetreAccesParam.Ouvre(parent, new Fen_AccesParamPA());
}
}
}
