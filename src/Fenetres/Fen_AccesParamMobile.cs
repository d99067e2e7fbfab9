/*
 * Admin-code dialog whose expected code is the CodeAdmin setting from Parametres; when that
 * setting is empty, the base dialog shows the message below instead of comparing.
 */
using System;
using System.Windows.Forms;
namespace ZalriTix.Fenetres {
public class Fen_AccesParamMobile : FenetreAccesParam {
public Fen_AccesParamMobile() : base("Saisie code admin") {
}
protected override string MotDePasseAttendu() {
return Commun.Parametres.CodeAdmin;
}
protected override string MessageIndisponible { get { return "Aucun code admin n'est réglé sur ce poste (CodeAdmin dans connexion.ini)."; } }
public static bool Ouvre(IWin32Window parent) {
return FenetreAccesParam.Ouvre(parent, new Fen_AccesParamMobile());
}
}
}
