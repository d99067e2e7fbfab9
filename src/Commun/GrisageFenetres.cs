using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    // Assombrit l'application derrière chaque fenêtre modale. Le voile est une fenêtre
    // indépendante, grise et semi-opaque, posée juste sous la fenêtre modale et devant sa mère,
    // dont il suit la position et la taille.
    // GrisageFenetres.Fenetre(fenetre) pour une fenêtre modale ; sans effet sinon.
    public static class GrisageFenetres
    {
        // L'application reste visible quelque peu : juste du relief derrière le grisé.
        public const double Opacite = 0.45;

        // Gris moyen : un assombrissement neutre.
        public static readonly Color Couleur = Color.FromArgb(128, 128, 128);

        // Une fenêtre n'est traitée qu'une fois.
        private static readonly ConditionalWeakTable<Form, object?> _traitees = new();

        // Voile posé/positionné par son propriétaire : Windows Forms ne fournit pas cette appartenance sans p/invoke
        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);
        private const uint GW_OWNER      = 4;
        private const uint SWP_NOSIZE    = 0x0001;
        private const uint SWP_NOMOVE    = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        // La mère : Owner s'il est posé, sinon le propriétaire Win32.
        // Pas de mère visible = rien à griser. Idempotent.
        // Crée le voile et le pose juste sous la fenêtre indiquée.
        public static void Fenetre(Form fille)
        {
            // Non-modal forms and the veil itself are skipped, so showing a veil never grays
            // anything.
            if (fille is Voile || !fille.Modal) return;      // le voile lui-même / pas fenêtre modale
            // The form is marked before the owner check, so a form whose mother is hidden or
            // minimized is not retried. The weak table does not keep closed forms alive.
            if (_traitees.TryGetValue(fille, out _)) return;
            _traitees.Add(fille, null);

            var mere = fille.Owner;
            // The Win32 owner is read only once a handle exists. FromHandle gives null for windows
            // not created by Windows Forms.
            if (mere is null && fille.IsHandleCreated)
                mere = Control.FromHandle(GetWindow(fille.Handle, GW_OWNER)) as Form;
            if (mere is null || mere is Voile || !mere.Visible || mere.WindowState == FormWindowState.Minimized)
                return;

            var voile = new Voile(mere);
            // Being owned by the mother keeps the veil above her.
            voile.Show(mere);                                              // sous les propriétaires : devant le bureau
            // Inserting right after the modal handle places the veil just beneath it, and no
            // activation leaves the focus on the modal.
            SetWindowPos(voile.Handle, fille.Handle, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);                 // en dessous de la fenêtre à griser

            // Disparition quand la fenêtre est fermée.
            fille.FormClosed += (s, e) => { if (!voile.IsDisposed) voile.Close(); };
        }

        // Le voile : fenêtre grise semi-opaque couvrant la fenêtre mère.
        private sealed class Voile : Form
        {
            private readonly Form _mere;
            public Voile(Form mere)
            {
                _mere = mere;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Couleur;
                Opacity = Opacite;                           // l'app reste visible derrière (relief)
                Bounds = mere.Bounds;
                mere.LocationChanged += Suit;                // le voile suit la mère
                mere.SizeChanged     += Suit;
                // Handlers are removed on close so that the mother no longer moves a closed veil
                // or keeps it referenced.
                FormClosed += (s, e) => { mere.LocationChanged -= Suit; mere.SizeChanged -= Suit; };
            }
            private void Suit(object? sender, EventArgs e) { if (!IsDisposed) Bounds = _mere.Bounds; }
            // WS_EX_NOACTIVATE : ne prend jamais le focus ; WS_EX_TRANSPARENT : laisse passer les clics ;
            // WS_EX_TOOLWINDOW : hors de la liste Alt+Tab.
            protected override bool ShowWithoutActivation => true;
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x00000080 | 0x00000020 | 0x08000000;
                    return cp;
                }
            }
        }
    }
}
