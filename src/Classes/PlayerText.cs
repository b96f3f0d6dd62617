/*
 * Returns player-facing notice texts, each picked by a short language code. Lang turns a culture
 * into one of four codes ("pt", "es", "fr" or "en"), and callers pass that code to RunFromArchive
 * or UpdateDidNotApply. Both return fixed text whose paragraphs are split by a blank line
 * ("\n\n"), and UpdateDidNotApply also inserts the two version strings it is given. Title is a
 * constant string that does not depend on language.
 */
namespace Drasavex.Classes {
    using System;
    using System.Globalization;

    /// <summary>
    /// Player-facing launcher notices in English, with Portuguese, Spanish and French.
    /// </summary>
    public static class PlayerText {
        /// <summary>
        /// Pick a language once, at message time.
        /// </summary>
        public static string Lang(CultureInfo ui) {
            // A null culture falls back to the thread's current UI culture.
            // TwoLetterISOLanguageName drops the region, so "pt-BR" and "pt-PT" both give "pt",
            // and ToLowerInvariant keeps the later comparison exact.
            var c = (ui ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.ToLowerInvariant();
            // Any language without a translation gives "en": for example, "de" from a German UI
            // becomes "en".
            return (c == "pt" || c == "es" || c == "fr") ? c : "en";
        }

        /// <summary>
        /// Returns the same literal every time, whatever the language.
        /// </summary>
        public static string Title {
            get { return "GF Legends Launcher"; }
        }

        public static string RunFromArchive(string lang) {
            // The switch compares case-sensitively with no trimming, so only the exact lowercase
            // codes from Lang match. "PT", "pt-BR" or null all fall through to the English
            // default.
            switch (lang) {
                case "pt":
                    // In the C# source, "\\" becomes a single backslash, so the example folder
                    // shows as a normal Windows path.
                    return "O launcher foi aberto de dentro do arquivo .zip (ou de uma pasta temporária).\n\n"
                         + "Assim ele se atualiza e baixa o jogo de novo toda vez que é aberto, e os arquivos são "
                         + "apagados pelo Windows.\n\n"
                         + "Extraia o .zip para uma pasta primeiro (clique com o botão direito no .zip > \"Extrair "
                         + "Tudo...\", por exemplo em C:\\Games\\GF Legends) e abra o norrivo.exe dessa pasta.";
                case "es":
                    return "El launcher se abrió desde dentro del archivo .zip (o desde una carpeta temporal).\n\n"
                         + "Así se actualiza y vuelve a descargar el juego cada vez que se abre, y Windows borra "
                         + "esos archivos.\n\n"
                         + "Extrae primero el .zip a una carpeta (clic derecho en el .zip > \"Extraer todo...\", por "
                         + "ejemplo en C:\\Games\\GF Legends) y abre norrivo.exe desde esa carpeta.";
                case "fr":
                    return "Le launcher a été ouvert depuis l'archive .zip (ou un dossier temporaire).\n\n"
                         + "Ainsi, il se met à jour et télécharge à nouveau le jeu à chaque ouverture, et Windows "
                         + "supprime ces fichiers.\n\n"
                         + "Extrayez d'abord le .zip dans un dossier (clic droit sur le .zip > \"Extraire tout...\", "
                         + "par exemple dans C:\\Games\\GF Legends) puis lancez norrivo.exe depuis ce dossier.";
                default:
                    return "The launcher was started from inside the .zip file (or a temporary folder).\n\n"
                         + "From there it updates itself and downloads the game again every time it starts, and "
                         + "Windows deletes those files.\n\n"
                         + "Extract the .zip to a folder first (right-click the .zip > \"Extract All...\", for "
                         + "example to C:\\Games\\GF Legends) and start norrivo.exe from that folder.";
            }
        }

        /// <summary>
        /// When a launcher self-update ends without the running file actually changing: the update was
        /// reported as applied, but the old version is still the one that starts.
        /// </summary>
        public static string UpdateDidNotApply(
            string lang, string current, string latest) {
            // Like RunFromArchive, only exact lowercase "pt", "es" and "fr" select a translation,
            // and anything else gets English.
            switch (lang) {
                case "pt":
                    // The versions are inserted as given, with no parsing or trimming. A null
                    // version concatenates as an empty string, so the sentence then has a gap
                    // instead of failing.
                    return "O launcher não conseguiu se atualizar da versão " + current + " para a " + latest
                         + ": a atualização foi aplicada, mas a versão antiga continua sendo aberta.\n\n"
                         + "Baixe o launcher de novo no site do GF Legends, extraia o .zip e substitua o "
                         + "norrivo.exe na pasta do jogo. Se continuar, adicione a pasta do jogo às "
                         + "exceções do antivírus.\n\nVocê ainda pode jogar com este launcher.";
                case "es":
                    return "El launcher no pudo actualizarse de la versión " + current + " a la " + latest
                         + ": la actualización se aplicó, pero se sigue abriendo la versión anterior.\n\n"
                         + "Descarga el launcher de nuevo desde el sitio de GF Legends, extrae el .zip y "
                         + "reemplaza norrivo.exe en la carpeta del juego. Si continúa, añade la "
                         + "carpeta del juego a las excepciones del antivirus.\n\nAún puedes jugar con este "
                         + "launcher.";
                case "fr":
                    // The French text puts a space before the colon, as French punctuation does.
                    // The other languages put the colon right after the version.
                    return "Le launcher n'a pas pu passer de la version " + current + " à la " + latest
                         + " : la mise à jour a été appliquée, mais l'ancienne version continue de s'ouvrir.\n\n"
                         + "Téléchargez à nouveau le launcher sur le site de GF Legends, extrayez le .zip et "
                         + "remplacez norrivo.exe dans le dossier du jeu. Si cela continue, ajoutez "
                         + "le dossier du jeu aux exceptions de l'antivirus.\n\nVous pouvez toujours jouer avec "
                         + "ce launcher.";
                default:
                    // Each language keeps the same three paragraphs in the same order: what
                    // happened, what to do, and that play can go on. A text added or edited later
                    // should keep that shape.
                    return "The launcher could not update itself from " + current + " to " + latest
                         + ": the update was applied, but the old version keeps starting.\n\n"
                         + "Download the launcher again from the GF Legends website, extract the .zip and replace "
                         + "norrivo.exe in your game folder. If it keeps happening, add the game "
                         + "folder to your antivirus exceptions.\n\nYou can still play with this launcher.";
            }
        }
    }
}
