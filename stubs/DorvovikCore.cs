/*
 * Stand-in for the core settings mod (Dorvovik_Core), which cannot be had here. AyarEkle records
 * each entry that a plug-in hands to the shared settings menu, keyed by menu title and label.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Dorvovik_Core
{
    public class CorePlugin
    {
        public class Ayar
        {
            public string Baslik, Etiket, Aciklama;
            public object Girdi;
            public int? Min, Max;
        }

        public static readonly Dictionary<string, Ayar> Ayarlar = new Dictionary<string, Ayar>();

        public static void AyarEkle(string baslik, string etiket, string aciklama, ConfigEntry<bool> girdi) =>
            Ayarlar[baslik + "/" + etiket] = new Ayar { Baslik = baslik, Etiket = etiket, Aciklama = aciklama, Girdi = girdi };

        public static void AyarEkle(string baslik, string etiket, string aciklama, ConfigEntry<int> girdi, int min, int max) =>
            Ayarlar[baslik + "/" + etiket] = new Ayar { Baslik = baslik, Etiket = etiket, Aciklama = aciklama, Girdi = girdi, Min = min, Max = max };
    }
}
