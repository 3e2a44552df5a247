/*
 * Stand-in for the Windows Credential Manager (advapi32.dll) on machines without Windows.
 * It holds the five functions that src/Hesla.cs calls (CredWriteW, CredReadW, CredDeleteW,
 * CredEnumerateW, CredFree) with the CREDENTIAL layout and UTF-16 strings of Hesla.cs.
 * Mono loads it for "advapi32.dll" as libadvapi32.so from LD_LIBRARY_PATH. The credentials
 * live in a plain file named by $RDPSPRAVCE_TREZOR (else ~/.rdp-spravce-trezor), one a line:
 * type, target, user and secret, each in hex. Targets are compared ignoring (ASCII) case.
 *
 *     gcc -shared -fPIC -o stubs/libadvapi32.so stubs/advapi32.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

#define NENALEZENO 1168   /* ERROR_NOT_FOUND */

/* Pole záznamu: 0 cíl, 1 uživatel (UTF-16 bez nuly), 2 heslo (bajty). */
typedef struct { uint32_t typ; size_t n[3]; uint8_t *pole[3]; } Zaznam;

static size_t delka(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n * 2; }

static WCHAR male(WCHAR c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

/* Shoda cíle záznamu s textem t; s predponou stačí, když jím cíl začíná. */
static int shoda(const Zaznam *z, const WCHAR *t, size_t n, int predpona) {
    if (predpona ? z->n[0] < n : z->n[0] != n) return 0;
    for (size_t i = 0; i < n / 2; i++) {
        WCHAR c;
        memcpy(&c, z->pole[0] + 2 * i, 2);
        if (male(c) != male(t[i])) return 0;
    }
    return 1;
}

static const char *soubor(void) {
    static char cesta[4096];
    const char *s = getenv("RDPSPRAVCE_TREZOR");
    if (s && *s) return s;
    snprintf(cesta, sizeof cesta, "%s/.rdp-spravce-trezor", getenv("HOME") ? getenv("HOME") : ".");
    return cesta;
}

static uint8_t *z_hex(const char *h, size_t *n) {
    *n = strcmp(h, "-") == 0 ? 0 : strlen(h) / 2;
    uint8_t *b = malloc(*n + 1);
    for (size_t i = 0; i < *n; i++) { unsigned x; sscanf(h + 2 * i, "%2x", &x); b[i] = (uint8_t)x; }
    return b;
}

static int nacti(Zaznam **zaznamy) {
    int pocet = 0;
    *zaznamy = NULL;
    FILE *f = fopen(soubor(), "r");
    if (!f) return 0;
    char *radek = NULL;
    size_t kap = 0;
    while (getline(&radek, &kap, f) > 0) {
        char *typ = strtok(radek, " \n"), *p[3];
        for (int i = 0; i < 3; i++) p[i] = strtok(NULL, " \n");
        if (!typ || !p[2]) continue;
        *zaznamy = realloc(*zaznamy, (pocet + 1) * sizeof(Zaznam));
        Zaznam *z = &(*zaznamy)[pocet++];
        z->typ = (uint32_t)strtoul(typ, NULL, 10);
        for (int i = 0; i < 3; i++) z->pole[i] = z_hex(p[i], &z->n[i]);
    }
    free(radek);
    fclose(f);
    return pocet;
}

static int uloz(Zaznam *zaznamy, int pocet) {
    char docasny[4200];
    snprintf(docasny, sizeof docasny, "%s.tmp", soubor());
    FILE *f = fopen(docasny, "w");
    if (!f) return 0;
    for (int j = 0; j < pocet; j++) {
        fprintf(f, "%u", zaznamy[j].typ);
        for (int i = 0; i < 3; i++) {
            fputc(' ', f);
            if (zaznamy[j].n[i] == 0) fputc('-', f);
            for (size_t k = 0; k < zaznamy[j].n[i]; k++) fprintf(f, "%02x", zaznamy[j].pole[i][k]);
        }
        fputc('\n', f);
    }
    return fclose(f) == 0 && rename(docasny, soubor()) == 0;
}

static void uvolni(Zaznam *zaznamy, int pocet) {
    for (int j = 0; j < pocet; j++)
        for (int i = 0; i < 3; i++) free(zaznamy[j].pole[i]);
    free(zaznamy);
}

static int najdi(Zaznam *zaznamy, int pocet, const WCHAR *cil, uint32_t typ) {
    for (int j = 0; j < pocet; j++)
        if (zaznamy[j].typ == typ && shoda(&zaznamy[j], cil, delka(cil), 0)) return j;
    return -1;
}

static size_t velikost(const Zaznam *z) { return sizeof(CREDENTIALW) + z->n[0] + 2 + z->n[1] + 2 + z->n[2]; }

/* Vyplní c záznamem z; texty a heslo zapíše za sebe od *kam. */
static void vypln(CREDENTIALW *c, const Zaznam *z, uint8_t **kam) {
    memset(c, 0, sizeof *c);
    c->Type = z->typ;
    c->Persist = 2;
    WCHAR **texty[2] = { &c->TargetName, &c->UserName };
    for (int i = 0; i < 2; i++) {
        *texty[i] = (WCHAR *)*kam;
        memcpy(*kam, z->pole[i], z->n[i]);
        memset(*kam + z->n[i], 0, 2);
        *kam += z->n[i] + 2;
    }
    c->CredentialBlobSize = (uint32_t)z->n[2];
    c->CredentialBlob = *kam;
    memcpy(*kam, z->pole[2], z->n[2]);
    *kam += z->n[2];
}

int CredWriteW(const CREDENTIALW *c, uint32_t flags) {
    (void)flags;
    Zaznam *zaznamy;
    int pocet = nacti(&zaznamy);
    int j = najdi(zaznamy, pocet, c->TargetName, c->Type);
    if (j < 0) {
        zaznamy = realloc(zaznamy, (pocet + 1) * sizeof(Zaznam));
        j = pocet++;
    } else {
        for (int i = 0; i < 3; i++) free(zaznamy[j].pole[i]);
    }
    Zaznam *z = &zaznamy[j];
    z->typ = c->Type;
    const uint8_t *zdroj[3] = { (const uint8_t *)c->TargetName, (const uint8_t *)c->UserName, c->CredentialBlob };
    size_t n[3] = { delka(c->TargetName), delka(c->UserName), c->CredentialBlobSize };
    for (int i = 0; i < 3; i++) {
        z->n[i] = n[i];
        z->pole[i] = malloc(n[i] + 1);
        if (n[i]) memcpy(z->pole[i], zdroj[i], n[i]);
    }
    int ok = uloz(zaznamy, pocet);
    uvolni(zaznamy, pocet);
    if (!ok) errno = 5;   /* ERROR_ACCESS_DENIED */
    return ok;
}

int CredReadW(const WCHAR *cil, uint32_t typ, uint32_t flags, CREDENTIALW **vysledek) {
    (void)flags;
    Zaznam *zaznamy;
    int pocet = nacti(&zaznamy);
    int j = najdi(zaznamy, pocet, cil, typ);
    if (j >= 0) {
        uint8_t *blok = malloc(velikost(&zaznamy[j])), *kam = blok + sizeof(CREDENTIALW);
        vypln((CREDENTIALW *)blok, &zaznamy[j], &kam);
        *vysledek = (CREDENTIALW *)blok;
    } else {
        errno = NENALEZENO;
    }
    uvolni(zaznamy, pocet);
    return j >= 0;
}

int CredDeleteW(const WCHAR *cil, uint32_t typ, uint32_t flags) {
    (void)flags;
    Zaznam *zaznamy;
    int pocet = nacti(&zaznamy);
    int j = najdi(zaznamy, pocet, cil, typ);
    if (j >= 0) {
        for (int i = 0; i < 3; i++) free(zaznamy[j].pole[i]);
        memmove(&zaznamy[j], &zaznamy[j + 1], (pocet - j - 1) * sizeof(Zaznam));
        uloz(zaznamy, --pocet);
    } else {
        errno = NENALEZENO;
    }
    uvolni(zaznamy, pocet);
    return j >= 0;
}

/* Filtr "PREDPONA*" vybere cíle s touto předponou, jiný filtr přesnou shodu, NULL vše. */
int CredEnumerateW(const WCHAR *filtr, uint32_t flags, uint32_t *pocetVysledku, CREDENTIALW ***vysledek) {
    (void)flags;
    Zaznam *zaznamy;
    int pocet = nacti(&zaznamy);
    size_t n = delka(filtr);
    int predpona = n > 0 && filtr[n / 2 - 1] == '*';
    if (predpona) n -= 2;
    int vybrano = 0, *vybran = calloc(pocet + 1, sizeof(int));
    size_t celkem = 0;
    for (int j = 0; j < pocet; j++) {
        vybran[j] = filtr == NULL || shoda(&zaznamy[j], filtr, n, predpona);
        if (vybran[j]) { vybrano++; celkem += sizeof(CREDENTIALW *) + velikost(&zaznamy[j]); }
    }
    if (vybrano > 0) {
        CREDENTIALW **ukazatele = malloc(celkem);
        CREDENTIALW *c = (CREDENTIALW *)(ukazatele + vybrano);
        uint8_t *kam = (uint8_t *)(c + vybrano);
        for (int j = 0, k = 0; j < pocet; j++) {
            if (!vybran[j]) continue;
            ukazatele[k] = &c[k];
            vypln(&c[k++], &zaznamy[j], &kam);
        }
        *pocetVysledku = (uint32_t)vybrano;
        *vysledek = ukazatele;
    } else {
        errno = NENALEZENO;
    }
    free(vybran);
    uvolni(zaznamy, pocet);
    return vybrano > 0;
}

void CredFree(void *p) { free(p); }
