/* Remplaçant de user32.dll sous Mono (Linux) : les points d'entrée que le programme appelle
 * (titre glissé de FenetreTitre, marge de CroixEffacer, voile de GrisageFenetres, seconde
 * instance et DPI de Program) existent et ne font rien ; les fenêtres s'ouvrent comme sous
 * Windows, sans ces effets. Compilé en libuser32.so par src/ZalriTix.csproj hors Windows. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t fenetre, int message, intptr_t w, intptr_t l) { return 0; }
intptr_t GetWindow(intptr_t fenetre, unsigned int commande) { return 0; }
int SetWindowPos(intptr_t fenetre, intptr_t apres, int x, int y, int cx, int cy, unsigned int options) { return 1; }
int SetForegroundWindow(intptr_t fenetre) { return 1; }
int ShowWindow(intptr_t fenetre, int commande) { return 1; }
int IsIconic(intptr_t fenetre) { return 0; }
int SetProcessDPIAware(void) { return 1; }
