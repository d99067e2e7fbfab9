using System;
using System.Windows.Forms;
namespace ZalriTix.Fenetres {
public class Fen_AccesParamMobile : FenetreAccesParam {
public Fen_AccesParamMobile() : base("Saisie code admin") {
}
protected override string MotDePasseAttendu() {
DateTime n = DateTime.Now;
return "SOFTYGEST" + n.ToString("dd/MM/yyyy") + n.ToString("HH");
}
public static bool Ouvre(IWin32Window parent) {
return FenetreAccesParam.Ouvre(parent, new Fen_AccesParamMobile());
}
}
}
