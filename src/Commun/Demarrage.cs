/*
 * Runs start-up steps: after login it seeds a default task type when TYPETACHE is empty. It also
 * builds and checks password fingerprints, handing the SHA-256 fingerprint to ProtocoleTelephone
 * for salting and verification.
 */
using ZalriTix.Commun;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun
{
    // Démarrage général : réglages, données par défaut et mots de passe
    public static class Demarrage
    {
        public static void LitReglages()
        {
        }

        public static bool ApresLogin()
        {
            // Crée un type de tâche par défaut quand la table est vide
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM TYPETACHE")) == 0)
                Bdd.Ajoute("TYPETACHE", new Dictionary<string, object?>
                {
                    ["LIBTACHE"] = "RDV CLIENT", ["COULEURFOND"] = 16180511, ["COULEURTEXTE"] = 0, ["DUREEPARDEFAUT"] = 6
                });
            // Always true; the seeding is the only step taken here.
            return true;
        }

        // Empreinte SHA-256 des mots de passe employés, celle que le téléphone envoie ; elle n'est
        // enregistrée que salée (LoginEnregistre).
        public static string EmpreinteMotDePasse(string motDePasse)
        {
            using SHA256 sha = SHA256.Create();
            // The fixed prefix is part of every fingerprint, so changing it would stop every
            // stored PERSONNE.LOGIN value and every fingerprint sent by a phone from matching. The
            // 32-byte hash always gives a 44-character Base64 string.
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("TELRALOR|" + motDePasse)));
        }

        /// <summary>La valeur de PERSONNE.LOGIN pour ce mot de passe : son empreinte, salée et ralentie.</summary>
        public static string LoginEnregistre(string motDePasse) => ProtocoleTelephone.EmpreinteSalee(EmpreinteMotDePasse(motDePasse));

        /// <summary>Vrai si le mot de passe saisi correspond à la valeur de PERSONNE.LOGIN.</summary>
        public static bool MotDePasseValable(string motDePasse, string enregistre) => ProtocoleTelephone.EmpreinteValable(EmpreinteMotDePasse(motDePasse), enregistre);
    }
}
