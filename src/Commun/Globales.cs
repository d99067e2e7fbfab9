/*
 * Holds the program's shared settings and working values as public fields of one static class, so
 * any code reads and writes them directly, with no locking, validation or change notification.
 * Fields without an initializer start at their type's default (0, false or null) until other code
 * assigns them. Every string field starts as an empty string or a fixed text rather than null.
 * Constants near the end pair base addresses with relative endpoint paths and a few fixed codes;
 * because they are const, their values are copied into each assembly that uses them at compile
 * time.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;

namespace ZalriTix.Commun
{
	public static class Globales
	{
		public static long gnUtilisateur;
		public static long gnRechIdClient;
		public static long IdAutoStocké;
		public static int NumVersion;
		/// <summary>
		/// Declared nullable and never initialized here, so it is null until assigned; readers must
		/// check it before use.
		/// </summary>
		public static DataRow? EnregProduitDuplic;
		public static long GVarIdPlanSalle;
		public static long gVarIdNomPlanSalle;
		public static bool bUtilisePlanSalle = false;
		public static long RechNumClientModifie;
		public static long nIdTicket;
		public static long nIdBL;
		public static long nIdDevis;
		public static long nIdCde;
		public static long nIdTransfert;
		public static string gsGPWPersonne = "";
		public static int ValPortCom;
		public static int ValBauds;
		public static bool ControleBDD = false;
		public static int CasEtiquette;
		public static string DossierStocké = "";
		public static decimal MonCoefPolice;
		public static string RepDossier = "";
		public static int HLigneZR;
		public static int LColonneZR;
		public static int HPoliceZR;
		public static string ChampTexte = "SAI_RIEN";
		public static bool bChangementVendeur = false;
		public static bool ChangementTable = false;
		/// <summary>
		/// A getter-only property, not a field: each read forwards to
		/// Parametres.NePasUtiliserClavierVirtuel, so it always reflects that setting and cannot be
		/// assigned here.
		/// </summary>
		public static bool bNePasUtiliseClavierVirtuel { get => Parametres.NePasUtiliserClavierVirtuel; }
		public static string ListeCBI = "";
		public static string ListeCBF = "";
		/// <summary>
		/// PoliceTexte and policegraph are two separate Font objects with identical settings. Each
		/// is shared by every caller, so disposing or replacing one changes it for all of them.
		/// </summary>
		public static Font PoliceTexte = new Font("Arial", 10f, FontStyle.Bold);
		public static Font policegraph = new Font("Arial", 10f, FontStyle.Bold);
		/// <summary>
		/// Readonly, so it cannot be reassigned; Color is a struct, so each reader gets its own
		/// copy of the value.
		/// </summary>
		public static readonly Color CouleurPoliceGraph = Color.FromArgb(93, 94, 94);
		public static int CasDemandeBanque = 0;
		public static bool CasDemandeCP = false;
		public static bool bUtiliseTPE = false;
		public static bool bBIPS = false;
		public static bool gbActivé;
		public static int gnPort;
		public static bool bSaufAdministrateur = false;
		public static string NomdelaCaisse = "";
		public static int ChoixForceMAJ = 1;
		public static bool EnModifTicketRegle = false;
		public static string RechPrenomVendeur = "";
		public static string ImpTicket = "";
		// Imprimante A4
		public static string ImpA4 = "";
		// Imprimante d'étiquettes
		public static string ImpEtiq = "";
		public static int CasAfficheur = 0;
		public static int CasTiroir = 0;
		public static string Mess1 = "";
		public static string Mess2 = "";
		public static bool bIconiserFurtive = false;
		public static bool bFormation = false;
		public static bool bPasRenduMonnaie = false;
		public static bool bModeDevis = false;
		public static string VarPrefixeNumerotation = "";
		public static bool bLoginSansPassword = false;
		public static bool bUtilisationTactile = false;
		/// <summary>
		/// Despite the b prefix, these five fields are int, not bool, and start at 0, so compare
		/// them as numbers.
		/// </summary>
		public static int bMultiClient = 0;
		public static int bMultiCC = 0;
		public static int bMultiPF = 0;
		public static int bMultiProduit = 0;
		public static int bMultiStock = 0;
		public static int bMultiTarif = 0;
		public static string IdentifiantTPVMM = "";
		public static bool EnCoursSynchro = false;
		public static int VarDeviseAffichee = 0;
		public static int VarDeviseMemorise = 0;
		public static string NomDevise = "€";
		public static string IdDecante = "";
		public static string MaChaineLicence = "";
		public static string sCode1Crypté = "";
		public static string sCode2Crypté = "";
		public static string sCode1Decrypté = "";
		public static string sCode2Décrypté = "";
		public static string gsCodeEnregistrement = "";
		public static string gsCode2 = "";
		public static string gsCode1 = "";
		public static string gsNomPC = "";
		public static string LogicielSelect = "TELRALOR2";
		public static int ValeurLogiciel = 0;
		public static int QL = 1;
		public static bool PCServeur = false;
		public static string ModeFonctionnement = "";
		public static string gsAdresseServeur = "";
		public static string gsUtilisateur = "";
		public static string gsMotdePasse = "";
		public static string gsNomBase = "";
		public static string gsCheminBaseServeur = "";
		public static string gsFichierConfig = "";
		public static string gsScanTokenEnCours = "";
		public static string gsTokenPennylane = "";
		public static string gsErreurSync = "";
		public static int CommentMAJPrixpro = 1;

		/// <summary>
		/// Unlike the const addresses below, this is a mutable static field, so it can be replaced
		/// at run time.
		/// </summary>
		public static string gsURLService = "https://webservice.example";
		public static string gsCleAPI = "";
		public static bool gbEstMaitre = false;
		public const string cURL_SIRENE = "https://api.insee.fr/api-sirene/3.11";
		public const string cURL_VIES = "https://ec.europa.eu/taxation_customs/vies/rest-api/ms";
		/// <summary>
		/// Starts as an empty list, never null at startup. It is one shared mutable instance, so an
		/// addition made anywhere is seen by every reader, and List&lt;T&gt; gives no protection
		/// against concurrent writes.
		/// </summary>
		public static List<st_Stock> gtabTousLesStocks = new List<st_Stock>();
		public static string gsExpéditeur = "";
		public static string gsNomCave = "";
		public static string gsRepFicAt = "";
		public static STDataFact stMaDataFact = new STDataFact();
		public static bool bEstConnectealaPA = false;
		public static bool gbFlagPasAssujettiTva = false;
		public static bool CasTicketDejaRemonte = false;
		public static int VarGlobaleQuelBto = 1;
		public static bool VarCasAvoir = false;
		public const int CST_TIMER_SCAN = 1;
		public static int gnTimerScan = 0;

		// Pennylane v2 : URL de base.
		public const string cURL_PENNYLANE = "https://app.pennylane.com/api/external/v2";
		/// <summary>
		/// All four counters are plain int fields starting at 0; nothing in this class changes
		/// them.
		/// </summary>
		public static int gnDerniereVersionProduits = 0;
		public static int gnDerniereVersionTarifs = 0;
		public static int gnDerniereVersionStocks = 0;
		public static int gnDerniereVersionClients = 0;
		public const int cDECADE_1 = 1;
		public const int cDECADE_2 = 2;
		public const int cDECADE_3 = 3;
		/// <summary>
		/// The base address has no trailing slash and each endpoint constant below starts with one,
		/// so plain concatenation yields exactly one separator; for example, cURL_PRODPDP +
		/// cENDPOINT_TOKEN ends in "/oauth2/token".
		/// </summary>
		public const string cURL_PRODPDP = "https://api.superpdp.tech";
		public const string cENDPOINT_TOKEN = "/oauth2/token";
		public const string cENDPOINT_INVOICES = "/v1.beta/invoices";
		public const string cENDPOINT_TRANSACTIONS = "/v1.beta/b2c_transactions";
		public const string cENDPOINT_PAIEMENTS = "/v1.beta/b2c_payments";
		public const string cCAT_VENTE = "TLB1";
		public const string cROLE_VENDEUR = "SE";
	}
}
