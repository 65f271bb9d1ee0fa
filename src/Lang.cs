/*
 * Chooses one interface language once per process and returns translated interface strings in it.
 * The language index is computed the first time the class is used. It comes from an environment
 * override or the operating system UI culture, and falls back to the first supported code when
 * nothing matches. Lookups go through T, which finds the array for a key, takes the entry at that
 * index, uses the first entry when that slot is empty, and fills placeholders with string.Format.
 * Code exposes the chosen two-letter code so callers can show it or pass it on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Match3D.RebornLauncher
{
    /// <summary>
    /// The class holds only read-only tables, all built by the type initializer. A failure while
    /// building them, such as a repeated dictionary key, surfaces as a TypeInitializationException
    /// on the first use of any member, not at the line that caused it.
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// These are the supported language codes, and a code's position here is the language index
        /// used for every text array below. Position 0 is the fallback language, so reordering or
        /// inserting a code changes which translation every lookup returns. Input is lowercased
        /// before it is compared with this list, so entries must stay lowercase or they can never
        /// match.
        /// </summary>
        private static readonly string[] Codes = { "en", "es", "de", "it", "fr", "tr", "ja", "ko", "ro", "pl" };

        /// <summary>
        /// Static field initializers run in textual order, so Codes must stay declared above this
        /// field. Detect reads Codes, and if it ran first it would see null and the type
        /// initializer would throw. The value is fixed for the lifetime of the process, so a later
        /// change to the thread's UI culture or to the environment variable is not picked up.
        /// </summary>
        internal static readonly int Index = Detect();

        /// <summary>
        /// Translations are keyed by message id, and the entry at position i of an array belongs to
        /// Codes[i]. Adding a language therefore means adding a string in the same slot of every
        /// array. An array too short for the detected index makes T throw IndexOutOfRangeException
        /// for that key. An empty string in a slot falls back to the first entry. The collection
        /// initializer calls Add, so a duplicated key throws while the type initializes.
        /// Placeholders such as {0} and {1} are filled in argument order by T, and a translation
        /// may place them in a different order than English does.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "checking", new[] { "Checking for updates…", "Buscando actualizaciones…", "Suche nach Updates…", "Ricerca aggiornamenti…", "Recherche de mises à jour…", "Güncellemeler denetleniyor…", "アップデートを確認しています…", "업데이트 확인 중…", "Se caută actualizări…", "Sprawdzanie aktualizacji…" } },
            { "contacting", new[] { "Contacting the Match3D Reborn server", "Conectando con el servidor de Match3D Reborn", "Verbindung zum Match3D-Reborn-Server wird hergestellt", "Connessione al server di Match3D Reborn", "Connexion au serveur de Match3D Reborn", "Match3D Reborn sunucusuna bağlanılıyor", "Match3D Reborn サーバーに接続しています", "Match3D Reborn 서버에 연결하는 중", "Conectare la serverul Match3D Reborn", "Łączenie z serwerem Match3D Reborn" } },
            { "wait", new[] { "PLEASE WAIT", "ESPERA", "BITTE WARTEN", "ATTENDI", "PATIENTEZ", "LÜTFEN BEKLEYİN", "お待ちください", "잠시 기다려 주세요", "AȘTEAPTĂ", "PROSZĘ CZEKAĆ" } },
            { "offline_title", new[] { "Update server unreachable", "Sin conexión con el servidor de actualizaciones", "Update-Server nicht erreichbar", "Server degli aggiornamenti non raggiungibile", "Serveur de mises à jour injoignable", "Güncelleme sunucusuna ulaşılamıyor", "アップデートサーバーに接続できません", "업데이트 서버에 연결할 수 없습니다", "Serverul de actualizări nu răspunde", "Serwer aktualizacji jest niedostępny" } },
            { "offline_detail", new[] { "You can play the installed version {0}", "Puedes jugar con la versión instalada {0}", "Du kannst die installierte Version {0} spielen", "Puoi giocare con la versione installata {0}", "Vous pouvez jouer à la version installée {0}", "Yüklü {0} sürümüyle oynayabilirsiniz", "インストール済みのバージョン {0} でプレイできます", "설치된 버전 {0}(으)로 플레이할 수 있습니다", "Poți juca versiunea instalată {0}", "Możesz grać w zainstalowaną wersję {0}" } },
            { "updating_launcher", new[] { "Updating the launcher…", "Actualizando el launcher…", "Launcher wird aktualisiert…", "Aggiornamento del launcher…", "Mise à jour du launcher…", "Başlatıcı güncelleniyor…", "ランチャーを更新しています…", "런처 업데이트 중…", "Se actualizează launcherul…", "Aktualizowanie launchera…" } },
            { "moment", new[] { "This only takes a moment", "Solo tarda un momento", "Das dauert nur einen Moment", "Ci vorrà solo un momento", "Cela ne prend qu'un instant", "Yalnızca birkaç saniye sürer", "すぐに完了します", "곧 완료됩니다", "Durează doar un moment", "To potrwa tylko chwilę" } },
            { "ready_install", new[] { "Ready to install", "Listo para instalar", "Bereit zur Installation", "Pronto per l'installazione", "Prêt à installer", "Yüklemeye hazır", "インストールの準備ができました", "설치 준비 완료", "Gata de instalare", "Gotowe do instalacji" } },
            { "install_size", new[] { "{0} download · {1} on disk", "Descarga de {0} · ocupa {1} en disco", "{0} Download · {1} auf der Festplatte", "Download di {0} · occupa {1} su disco", "Téléchargement de {0} · {1} sur le disque", "{0} indirme · diskte {1}", "ダウンロード {0} · ディスク使用量 {1}", "다운로드 {0} · 디스크 사용량 {1}", "Descărcare de {0} · ocupă {1} pe disc", "Pobieranie {0} · zajmie {1} na dysku" } },
            { "install", new[] { "INSTALL", "INSTALAR", "INSTALLIEREN", "INSTALLA", "INSTALLER", "YÜKLE", "インストール", "설치", "INSTALEAZĂ", "ZAINSTALUJ" } },
            { "verifying", new[] { "Verifying files…", "Verificando archivos…", "Dateien werden überprüft…", "Verifica dei file…", "Vérification des fichiers…", "Dosyalar doğrulanıyor…", "ファイルを検証しています…", "파일 확인 중…", "Se verifică fișierele…", "Weryfikowanie plików…" } },
            { "checking_install", new[] { "Checking the installation…", "Comprobando la instalación…", "Installation wird geprüft…", "Controllo dell'installazione…", "Vérification de l'installation…", "Kurulum denetleniyor…", "インストールを確認しています…", "설치 상태 확인 중…", "Se verifică instalarea…", "Sprawdzanie instalacji…" } },
            { "ready_play", new[] { "Ready to play", "Listo para jugar", "Bereit zum Spielen", "Pronto per giocare", "Prêt à jouer", "Oynamaya hazır", "プレイの準備ができました", "플레이 준비 완료", "Gata de joc", "Gotowe do gry" } },
            { "up_to_date", new[] { "Version {0} · up to date", "Versión {0} · todo al día", "Version {0} · aktuell", "Versione {0} · aggiornato", "Version {0} · à jour", "Sürüm {0} · güncel", "バージョン {0} · 最新です", "버전 {0} · 최신 상태", "Versiunea {0} · actualizat", "Wersja {0} · aktualna" } },
            { "choose_folder", new[] { "Choose where to install Match3D Reborn", "Elige dónde instalar Match3D Reborn", "Wähle, wo Match3D Reborn installiert werden soll", "Scegli dove installare Match3D Reborn", "Choisissez où installer Match3D Reborn", "Match3D Reborn'un yükleneceği yeri seçin", "Match3D Reborn のインストール先を選択してください", "Match3D Reborn을 설치할 위치를 선택하세요", "Alege unde să instalezi Match3D Reborn", "Wybierz, gdzie zainstalować Match3D Reborn" } },
            { "cannot_write", new[] { "Cannot write to {0}. Choose another folder.", "No se puede escribir en {0}. Elige otra carpeta.", "In {0} kann nicht geschrieben werden. Wähle einen anderen Ordner.", "Impossibile scrivere in {0}. Scegli un'altra cartella.", "Impossible d'écrire dans {0}. Choisissez un autre dossier.", "{0} konumuna yazılamıyor. Başka bir klasör seçin.", "{0} に書き込めません。別のフォルダーを選択してください。", "{0}에 쓸 수 없습니다. 다른 폴더를 선택하세요.", "Nu se poate scrie în {0}. Alege alt folder.", "Nie można zapisywać w {0}. Wybierz inny folder." } },
            { "close_game_title", new[] { "Close the game to update", "Cierra el juego para actualizar", "Schließe das Spiel, um zu aktualisieren", "Chiudi il gioco per aggiornare", "Fermez le jeu pour mettre à jour", "Güncellemek için oyunu kapatın", "アップデートするにはゲームを閉じてください", "업데이트하려면 게임을 종료하세요", "Închide jocul pentru a actualiza", "Zamknij grę, aby zaktualizować" } },
            { "close_game_detail", new[] { "An update to {0} is ready to download", "Hay una actualización a {0} lista para descargar", "Ein Update auf {0} steht zum Download bereit", "È pronto da scaricare un aggiornamento a {0}", "Une mise à jour vers {0} est prête à être téléchargée", "{0} sürümüne güncelleme indirilmeye hazır", "{0} へのアップデートをダウンロードできます", "{0} 업데이트를 다운로드할 준비가 되었습니다", "O actualizare la {0} este gata de descărcare", "Aktualizacja do {0} jest gotowa do pobrania" } },
            { "playing", new[] { "PLAYING", "EN JUEGO", "IM SPIEL", "IN GIOCO", "EN JEU", "OYUNDA", "プレイ中", "플레이 중", "ÎN JOC", "W GRZE" } },
            { "no_space", new[] { "Not enough space on {0}: {1} needed, {2} free.", "No hay espacio suficiente en {0}: hacen falta {1} y quedan {2} libres.", "Nicht genug Speicherplatz auf {0}: {1} benötigt, {2} frei.", "Spazio insufficiente su {0}: servono {1}, liberi {2}.", "Espace insuffisant sur {0} : {1} nécessaires, {2} libres.", "{0} üzerinde yeterli alan yok: {1} gerekli, {2} boş.", "{0} の空き容量が不足しています（必要: {1}、空き: {2}）。", "{0}의 공간이 부족합니다: {1} 필요, {2} 남음.", "Spațiu insuficient pe {0}: sunt necesari {1}, liberi {2}.", "Za mało miejsca na {0}: potrzeba {1}, wolne {2}." } },
            { "downloading", new[] { "Downloading Match3D Reborn {0}", "Descargando Match3D Reborn {0}", "Match3D Reborn {0} wird heruntergeladen", "Download di Match3D Reborn {0}", "Téléchargement de Match3D Reborn {0}", "Match3D Reborn {0} indiriliyor", "Match3D Reborn {0} をダウンロード中", "Match3D Reborn {0} 다운로드 중", "Se descarcă Match3D Reborn {0}", "Pobieranie Match3D Reborn {0}" } },
            { "updating_to", new[] { "Updating to {0}", "Actualizando a {0}", "Aktualisierung auf {0}", "Aggiornamento a {0}", "Mise à jour vers {0}", "{0} sürümüne güncelleniyor", "{0} にアップデート中", "{0}(으)로 업데이트 중", "Actualizare la {0}", "Aktualizacja do {0}" } },
            { "preparing", new[] { "Preparing the download…", "Preparando la descarga…", "Download wird vorbereitet…", "Preparazione del download…", "Préparation du téléchargement…", "İndirme hazırlanıyor…", "ダウンロードを準備しています…", "다운로드 준비 중…", "Se pregătește descărcarea…", "Przygotowywanie pobierania…" } },
            { "pause", new[] { "PAUSE", "PAUSAR", "PAUSE", "PAUSA", "PAUSE", "DURAKLAT", "一時停止", "일시 정지", "PAUZĂ", "WSTRZYMAJ" } },
            { "paused", new[] { "Download paused", "Descarga en pausa", "Download pausiert", "Download in pausa", "Téléchargement en pause", "İndirme duraklatıldı", "ダウンロードを一時停止しました", "다운로드 일시 정지됨", "Descărcare în pauză", "Pobieranie wstrzymane" } },
            { "resume", new[] { "RESUME", "REANUDAR", "FORTSETZEN", "RIPRENDI", "REPRENDRE", "DEVAM ET", "再開", "계속", "CONTINUĂ", "WZNÓW" } },
            { "eta", new[] { "{0} left", "quedan {0}", "noch {0}", "{0} rimanenti", "encore {0}", "{0} kaldı", "残り {0}", "{0} 남음", "mai sunt {0}", "pozostało {0}" } },
            { "install_done", new[] { "Installation complete!", "¡Instalación completada!", "Installation abgeschlossen!", "Installazione completata!", "Installation terminée !", "Kurulum tamamlandı!", "インストールが完了しました！", "설치 완료!", "Instalare finalizată!", "Instalacja zakończona!" } },
            { "update_done", new[] { "Update complete", "Actualización completada", "Update abgeschlossen", "Aggiornamento completato", "Mise à jour terminée", "Güncelleme tamamlandı", "アップデートが完了しました", "업데이트 완료", "Actualizare finalizată", "Aktualizacja zakończona" } },
            { "play", new[] { "PLAY", "JUGAR", "SPIELEN", "GIOCA", "JOUER", "OYNA", "プレイ", "플레이", "JOACĂ", "GRAJ" } },
            { "already_open", new[] { "Match3D Reborn is already open", "Match3D Reborn ya está abierto", "Match3D Reborn ist bereits geöffnet", "Match3D Reborn è già aperto", "Match3D Reborn est déjà ouvert", "Match3D Reborn zaten açık", "Match3D Reborn はすでに起動しています", "Match3D Reborn이 이미 실행 중입니다", "Match3D Reborn este deja deschis", "Match3D Reborn jest już otwarty" } },
            { "starting", new[] { "Starting Match3D Reborn…", "Abriendo Match3D Reborn…", "Match3D Reborn wird gestartet…", "Avvio di Match3D Reborn…", "Lancement de Match3D Reborn…", "Match3D Reborn başlatılıyor…", "Match3D Reborn を起動しています…", "Match3D Reborn 시작 중…", "Se pornește Match3D Reborn…", "Uruchamianie Match3D Reborn…" } },
            { "have_fun", new[] { "Have fun!", "¡Que lo disfrutes!", "Viel Spaß!", "Buon divertimento!", "Amusez-vous bien !", "İyi eğlenceler!", "楽しんでください！", "즐거운 시간 보내세요!", "Distracție plăcută!", "Miłej zabawy!" } },
            { "closed_start", new[] { "The game closed while starting", "El juego se cerró al iniciar", "Das Spiel wurde beim Start beendet", "Il gioco si è chiuso all'avvio", "Le jeu s'est fermé au démarrage", "Oyun başlatılırken kapandı", "起動中にゲームが終了しました", "시작 중에 게임이 종료되었습니다", "Jocul s-a închis la pornire", "Gra zamknęła się podczas uruchamiania" } },
            { "closed_code", new[] { "Code {0}. Try “Verify files”.", "Código {0}. Prueba «Verificar archivos».", "Code {0}. Versuche „Dateien überprüfen“.", "Codice {0}. Prova «Verifica file».", "Code {0}. Essayez « Vérifier les fichiers ».", "Kod {0}. “Dosyaları doğrula”yı deneyin.", "コード {0}。「ファイルを検証」をお試しください。", "코드 {0}. '파일 확인'을 시도해 보세요.", "Cod {0}. Încearcă „Verifică fișierele”.", "Kod {0}. Spróbuj „Weryfikuj pliki”." } },
            { "error_title", new[] { "Something went wrong", "Algo ha fallado", "Etwas ist schiefgelaufen", "Qualcosa è andato storto", "Un problème est survenu", "Bir şeyler ters gitti", "問題が発生しました", "문제가 발생했습니다", "Ceva nu a mers bine", "Coś poszło nie tak" } },
            { "no_connect", new[] { "Could not reach the download server.", "No se pudo conectar con el servidor de descargas.", "Der Download-Server ist nicht erreichbar.", "Impossibile raggiungere il server di download.", "Impossible de joindre le serveur de téléchargement.", "İndirme sunucusuna ulaşılamadı.", "ダウンロードサーバーに接続できませんでした。", "다운로드 서버에 연결할 수 없습니다.", "Nu s-a putut contacta serverul de descărcare.", "Nie można połączyć się z serwerem pobierania." } },
            { "no_connect_check", new[] { "Could not reach the download server. Check your internet connection.", "No se pudo conectar con el servidor de descargas. Comprueba tu conexión a Internet.", "Der Download-Server ist nicht erreichbar. Prüfe deine Internetverbindung.", "Impossibile raggiungere il server di download. Controlla la connessione a Internet.", "Impossible de joindre le serveur de téléchargement. Vérifiez votre connexion Internet.", "İndirme sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin.", "ダウンロードサーバーに接続できませんでした。インターネット接続を確認してください。", "다운로드 서버에 연결할 수 없습니다. 인터넷 연결을 확인하세요.", "Nu s-a putut contacta serverul de descărcare. Verifică conexiunea la internet.", "Nie można połączyć się z serwerem pobierania. Sprawdź połączenie z internetem." } },
            { "server_down", new[] { "The download server is not answering right now. Try again in a few minutes.", "El servidor de descargas no responde ahora mismo. Inténtalo en unos minutos.", "Der Download-Server antwortet gerade nicht. Versuche es in ein paar Minuten erneut.", "Il server di download non risponde al momento. Riprova tra qualche minuto.", "Le serveur de téléchargement ne répond pas pour le moment. Réessayez dans quelques minutes.", "İndirme sunucusu şu anda yanıt vermiyor. Birkaç dakika sonra tekrar deneyin.", "ダウンロードサーバーが現在応答していません。数分後にもう一度お試しください。", "다운로드 서버가 지금 응답하지 않습니다. 몇 분 후에 다시 시도하세요.", "Serverul de descărcare nu răspunde acum. Încearcă din nou în câteva minute.", "Serwer pobierania nie odpowiada. Spróbuj ponownie za kilka minut." } },
            { "damaged", new[] { "A file arrived damaged. Press Try again to download it again.", "Un archivo llegó dañado. Pulsa Reintentar para descargarlo de nuevo.", "Eine Datei ist beschädigt angekommen. Klicke auf „Erneut versuchen“, um sie neu zu laden.", "Un file è arrivato danneggiato. Premi Riprova per scaricarlo di nuovo.", "Un fichier est arrivé endommagé. Appuyez sur Réessayer pour le télécharger à nouveau.", "Bir dosya hasarlı geldi. Yeniden indirmek için Tekrar dene'ye basın.", "ファイルが破損していました。「再試行」を押してもう一度ダウンロードしてください。", "파일이 손상되었습니다. 다시 시도를 눌러 다시 다운로드하세요.", "Un fișier a ajuns deteriorat. Apasă Reîncearcă pentru a-l descărca din nou.", "Plik dotarł uszkodzony. Naciśnij Spróbuj ponownie, aby pobrać go jeszcze raz." } },
            { "try_again", new[] { "TRY AGAIN", "REINTENTAR", "ERNEUT VERSUCHEN", "RIPROVA", "RÉESSAYER", "TEKRAR DENE", "再試行", "다시 시도", "REÎNCEARCĂ", "SPRÓBUJ PONOWNIE" } },
            { "close_confirm", new[] { "The download will pause and resume where it left off next time. Close?", "La descarga se pausará y seguirá donde la dejaste la próxima vez. ¿Cerrar?", "Der Download wird pausiert und beim nächsten Mal fortgesetzt. Schließen?", "Il download verrà messo in pausa e riprenderà da dove si era fermato. Chiudere?", "Le téléchargement sera mis en pause et reprendra là où il s'est arrêté. Fermer ?", "İndirme duraklatılacak ve bir dahaki sefere kaldığı yerden devam edecek. Kapatılsın mı?", "ダウンロードは一時停止され、次回は続きから再開されます。閉じますか？", "다운로드가 일시 정지되며 다음에 이어서 진행됩니다. 닫으시겠습니까?", "Descărcarea va fi pusă pe pauză și va continua de unde a rămas data viitoare. Închizi?", "Pobieranie zostanie wstrzymane i wznowione następnym razem. Zamknąć?" } },
            { "installed_in", new[] { "Installed in {0}", "Instalado en {0}", "Installiert in {0}", "Installato in {0}", "Installé dans {0}", "Yüklendiği yer: {0}", "インストール先: {0}", "설치 위치: {0}", "Instalat în {0}", "Zainstalowano w {0}" } },
            { "will_install", new[] { "Will install to {0}", "Se instalará en {0}", "Wird installiert in {0}", "Verrà installato in {0}", "Sera installé dans {0}", "Yüklenecek yer: {0}", "インストール先: {0}", "설치될 위치: {0}", "Se va instala în {0}", "Zostanie zainstalowany w {0}" } },
            { "change", new[] { "Change", "Cambiar", "Ändern", "Cambia", "Modifier", "Değiştir", "変更", "변경", "Schimbă", "Zmień" } },
            { "verify_files", new[] { "Verify files", "Verificar archivos", "Dateien überprüfen", "Verifica file", "Vérifier les fichiers", "Dosyaları doğrula", "ファイルを検証", "파일 확인", "Verifică fișierele", "Weryfikuj pliki" } },
            { "open_folder", new[] { "Open folder", "Abrir carpeta", "Ordner öffnen", "Apri cartella", "Ouvrir le dossier", "Klasörü aç", "フォルダーを開く", "폴더 열기", "Deschide folderul", "Otwórz folder" } },
            { "not_signed", new[] { "The update is not signed by Match3D Reborn.", "La actualización recibida no está firmada por Match3D Reborn.", "Das Update ist nicht von Match3D Reborn signiert.", "L'aggiornamento non è firmato da Match3D Reborn.", "La mise à jour n'est pas signée par Match3D Reborn.", "Güncelleme Match3D Reborn tarafından imzalanmamış.", "このアップデートには Match3D Reborn の署名がありません。", "이 업데이트는 Match3D Reborn의 서명이 없습니다.", "Actualizarea nu este semnată de Match3D Reborn.", "Aktualizacja nie jest podpisana przez Match3D Reborn." } },
            { "older_release", new[] { "The server offers an older release than the installed one.", "El servidor ofrece una versión anterior a la instalada.", "Der Server bietet eine ältere Version als die installierte an.", "Il server offre una versione precedente a quella installata.", "Le serveur propose une version plus ancienne que celle installée.", "Sunucu, yüklü olandan daha eski bir sürüm sunuyor.", "サーバーがインストール済みより古いバージョンを提供しています。", "서버가 설치된 버전보다 오래된 버전을 제공하고 있습니다.", "Serverul oferă o versiune mai veche decât cea instalată.", "Serwer oferuje starszą wersję niż zainstalowana." } },
            { "under_minute", new[] { "under a minute", "menos de un minuto", "weniger als eine Minute", "meno di un minuto", "moins d'une minute", "bir dakikadan az", "1分未満", "1분 미만", "mai puțin de un minut", "mniej niż minuta" } },
            { "minutes", new[] { "{0} min", "{0} min", "{0} Min.", "{0} min", "{0} min", "{0} dk", "{0}分", "{0}분", "{0} min", "{0} min" } },
            { "hours", new[] { "{0} h {1} min", "{0} h {1} min", "{0} Std. {1} Min.", "{0} h {1} min", "{0} h {1} min", "{0} sa {1} dk", "{0}時間{1}分", "{0}시간 {1}분", "{0} h {1} min", "{0} godz. {1} min" } }
        };

        internal static string Code
        {
            // Returns the code at the detected index, which is the first code when nothing
            // matched. For example, a Portuguese system with no override reports "en".
            get { return Codes[Index]; }
        }

        /// <summary>
        /// Resolves the language index once and feeds the Index initializer. For example,
        /// M3D_LAUNCHER_LANG=DE is lowercased to "de", which sits at position 2, so German strings
        /// are shown. With the variable unset on a Polish system, the culture gives "pl" and the
        /// result is 9.
        /// </summary>
        private static int Detect()
        {
            // A non-empty value replaces the operating system language. A variable that is set but
            // empty is treated the same as one that is unset, because of the IsNullOrEmpty check
            // below.
            var forced = Environment.GetEnvironmentVariable("M3D_LAUNCHER_LANG");
            // TwoLetterISOLanguageName drops the region, so "fr-CA" and "fr-FR" both yield "fr".
            // The override is compared as a whole string, so a value like "de-DE" matches nothing
            // and ends in the fallback.
            var code = string.IsNullOrEmpty(forced) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : forced;
            // Array.IndexOf compares strings with default ordinal equality and returns -1 when
            // there is no exact match. ToLowerInvariant keeps the current culture's casing rules
            // out of the comparison; under Turkish rules, for example, "I" would not lower to "i".
            var found = Array.IndexOf(Codes, code.ToLowerInvariant());
            // Any code that is missing from Codes maps to index 0. This covers unsupported
            // languages and also the invariant culture, whose two-letter name is "iv".
            return found >= 0 ? found : 0;
        }

        /// <summary>
        /// Returns the text for key in the detected language, formatted with args when any are
        /// given. For example, T("hours", 2, 5) gives "2 h 5 min" in English and "2 Std. 5 Min." in
        /// German. T("up_to_date", "1.4") gives "Version 1.4 · up to date".
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            string[] entry;
            // The dictionary uses the default string comparer, so lookups are case-sensitive and
            // "Play" does not find "play".
            if (!Texts.TryGetValue(key, out entry))
            {
                // An unknown key comes back as-is instead of throwing, so a misspelled id appears
                // on screen as the raw key rather than crashing the interface.
                return key;
            }
            // An empty slot for the detected language falls back to position 0, so a string that
            // is not yet translated shows up in the first language instead of as blank text.
            var text = entry[Index].Length > 0 ? entry[Index] : entry[0];
            // Formatting happens only when arguments are passed. With none, the template comes
            // back unchanged, so "Version {0}" would show its placeholder literally. Numbers in
            // args are formatted with the current culture, which follows the operating system and
            // not the forced language, so digit grouping may not match the translation shown. A
            // template whose placeholder index exceeds the number of args throws FormatException.
            return args.Length > 0 ? string.Format(CultureInfo.CurrentCulture, text, args) : text;
        }
    }
}
