// Espaces de noms importés (using) par des fichiers du programme sans qu'aucun de leurs types ne
// serve : un type interne vide les fait exister.
namespace ZalriTix.OutilSF { internal static class EspaceImporte { } }
namespace ZalriTix.Engine { internal static class EspaceImporte { } }
