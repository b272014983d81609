using System.Management;
using System.Text;

namespace GarbeVan;

/// <summary>Перечисление дисков через WMI, с расшифровкой шины и проверкой «похож на карту».</summary>
public static class Disks
{
    private static readonly Dictionary<ushort, string> BusNames = new()
    {
        [1] = "SCSI", [2] = "ATAPI", [3] = "ATA", [4] = "1394", [5] = "SSA", [6] = "FC",
        [7] = "USB", [8] = "RAID", [9] = "iSCSI", [10] = "SAS", [11] = "SATA", [12] = "SD",
        [13] = "MMC", [14] = "Virtual", [15] = "FileBackedVirtual", [16] = "Spaces",
        [17] = "NVMe", [18] = "SCM", [19] = "UFS",
    };
    /// <summary>Шины, по которым диск сразу считается съёмным носителем: USB, SD, MMC.</summary>
    private static readonly HashSet<ushort> CardBuses = [7, 12, 13];
    /// <summary>MediaType/InterfaceType у карт как у обычных SSD — у картоприёмников свои перечислители.</summary>
    private static readonly HashSet<string> CardEnumerators =
    [
        "USBSTOR", "RTSUER", "CMIUCR", "EUCR", "UASPSTOR", "VUSBSTOR", "ETRONSTOR", "ASUSSTPT",
        "SD", "PCISTOR", "RTSOR", "JMCR", "JMCF", "RIMMPTSK", "RIMSPTSK", "RISD", "RIXDPTSK",
        "TI21SONY", "ESD7SK", "ESM7SK", "O2MD", "O2SD", "VIACR", "GLREADER",
    ];
    /// <summary>
    /// По SCSI карты — но только с приметой в PnP-пути, а не любой USB-картоприёмник.
    /// </summary>
    private static readonly string[] ScsiCardTokens = ["_SD_", "_SD&", "_SDHC_", "_SDHC&", "_MMC_", "_MMC&", "_O2MEDIA_", "_O2MEDIA&", "_SD/MMC", "SD/MMC"];
    /// <summary>Совпадение по имени — добавочный признак, без него картридер может не знать, что он картридер.</summary>
    private static readonly string[] CardNames = ["SD/MMC", "Card Reader", "CardReader", "SD Card", "SDXC", "SDHC", "MMC"];

    /// <summary>
    /// Карты памяти. Что системное или неизвестное — в перечень не входит: того,
    /// что не смогли проверить, в нём оказаться не должно.
    /// </summary>
    public static List<CardDisk> List()
    {
        // Both WMI sources are read even if one fails; an exception is raised only when nothing
        // was found and something failed, so a partly failed query still yields the disks it did
        // see.
        var disks = Collect(out var errors);
        if (disks.Count == 0 && errors.Count > 0)
            throw new InvalidOperationException(string.Join("; ", errors));
        // A disk is listed only if it is not marked system, has a known nonzero size and matches
        // one of the card signs; unknown or zero-size disks never appear.
        return disks.Values
            .Where(d => !d.System && d.Size > 0 && d.LooksLikeCard)
            .OrderBy(d => d.Number)
            .Select(d => new CardDisk(d.Number, d.Name.Length > 0 ? d.Name : "Диск", d.Size,
                BusNames.GetValueOrDefault(d.Bus, d.Interface), Letters(d.Number)))
            .ToList();
    }

    /// <summary>Все диски, какие нашлись, и как с ними обошёлся список — для диагностики.</summary>
    public static string Report()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"JalroVex-Writer {AppInfo.Version}, {Environment.OSVersion.VersionString}");
        var disks = Collect(out var errors);
        foreach (var e in errors) sb.AppendLine("Ошибка: " + e);
        foreach (var d in disks.Values.OrderBy(x => x.Number))
        {
            // Bus 0 means MSFT_Disk gave no bus type; an unknown code is shown as its number.
            sb.AppendLine($"Диск {d.Number}: {d.Name}, {d.Size} байт, шина {(d.Bus == 0 ? "-" : BusNames.GetValueOrDefault(d.Bus, d.Bus.ToString()))}, " +
                          $"носитель {Or(d.MediaType)}, интерфейс {Or(d.Interface)}, {Or(d.Pnp)}, " +
                          $"{(d.System ? "системный (" + string.Join(", ", d.SystemWhy) + ")" : "не системный")}, " +
                          $"{(d.LooksLikeCard ? "похож на карту" : "не карта")}, " +
                          $"{(!d.System && d.Size > 0 && d.LooksLikeCard ? "показан" : "не показан")}");
        }
        if (disks.Count == 0) sb.AppendLine("Дисков не найдено.");
        return sb.ToString();
    }

    private static string Or(string s) => s.Length > 0 ? s : "-";

    private sealed class Info
    {
        public int Number;
        public string Name = "";
        public long Size;
        public bool System => SystemWhy.Count > 0;
        public readonly List<string> SystemWhy = [];
        public void MarkSystem(string why)
        {
            // The same reason from several checks is stored once, so the report lists each cause a
            // single time.
            if (!SystemWhy.Contains(why)) SystemWhy.Add(why);
        }
        public ushort Bus;
        public string MediaType = "", Interface = "", Pnp = "";
        public bool LooksLikeCard
        {
            get
            {
                // The checks run from the strongest sign to the weakest; the first match decides,
                // and a name match alone is enough.
                if (CardBuses.Contains(Bus)) return true;
                if (MediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase)) return true;
                if (Interface.Equals("USB", StringComparison.OrdinalIgnoreCase)) return true;
                if (CardEnumerators.Contains(Enumerator)) return true;
                // Plain SCSI disks count only when the PnP path carries a card token such as
                // "_SD_" or "_MMC&", so ordinary SCSI or SAS disks stay out.
                if (Enumerator == "SCSI" && ScsiCardTokens.Any(t => Pnp.Contains(t, StringComparison.OrdinalIgnoreCase))) return true;
                return CardNames.Any(w => Name.Contains(w, StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>Перечислитель из PnP-пути: USBSTOR, SCSI, RTSUER…</summary>
        private string Enumerator => Pnp.Split('\\')[0].ToUpperInvariant();
    }

    private static readonly ManagementScope Storage = new(@"\\.\root\Microsoft\Windows\Storage");
    private static readonly ManagementScope Cimv2 = new(@"\\.\root\cimv2");

    /// <summary>Сводит данные из Storage\MSFT_Disk и cimv2 в один словарь.</summary>
    private static Dictionary<int, Info> Collect(out List<string> errors)
    {
        errors = [];
        var all = new Dictionary<int, Info>();
        // Both queries and the system checks share one Info per disk number, so MSFT_Disk Number
        // and Win32_DiskDrive Index must name the same disk for their fields to merge.
        Info Get(int n) => all.TryGetValue(n, out var d) ? d : all[n] = new Info { Number = n };

        // MSFT_Disk: имя, размер, шина, признаки системного.
        try
        {
            using var moc = new ManagementObjectSearcher(Storage, new ObjectQuery("SELECT Number, FriendlyName, Size, BusType, IsSystem, IsBoot FROM MSFT_Disk"));
            foreach (ManagementObject m in moc.Get())
            {
                var d = Get(Convert.ToInt32(m["Number"]));
                d.Name = ((string?)m["FriendlyName"] ?? "").Trim();
                d.Size = Convert.ToInt64(m["Size"] ?? 0L);
                d.Bus = Convert.ToUInt16(m["BusType"] ?? 0);
                // Признаки системного диска. Что не помечено этими и подходит под «карта» —
                // попадёт в список, а перепутать карту с боевым диском совесть не позволяет.
                if (m["IsSystem"] is true) d.MarkSystem("Windows: системный");
                if (m["IsBoot"] is true) d.MarkSystem("Windows: загрузочный");
            }
        }
        catch (Exception e) { errors.Add("MSFT_Disk: " + e.Message); }

        // cimv2: MediaType, InterfaceType, PNPDeviceID — путь PnP содержит перечислитель USB/SCSI/NVMe.
        try
        {
            using var moc = new ManagementObjectSearcher(Cimv2, new ObjectQuery("SELECT Index, Model, Size, MediaType, InterfaceType, PNPDeviceID FROM Win32_DiskDrive"));
            foreach (ManagementObject m in moc.Get())
            {
                var d = Get(Convert.ToInt32(m["Index"]));
                // MSFT_Disk values win; cimv2 only fills a name or size that the first query left
                // empty or zero, for example when MSFT_Disk failed.
                if (d.Name.Length == 0) d.Name = ((string?)m["Model"] ?? "").Trim();
                if (d.Size <= 0) d.Size = Convert.ToInt64(m["Size"] ?? 0L);
                d.MediaType = ((string?)m["MediaType"] ?? "").Trim();
                d.Interface = ((string?)m["InterfaceType"] ?? "").Trim();
                d.Pnp = ((string?)m["PNPDeviceID"] ?? "").Trim();
            }
        }
        catch (Exception e) { errors.Add("Win32_DiskDrive: " + e.Message); }

        // Системный диск: ошибка здесь — это не «не помечено выше», а «проверить не удалось» —
        // безопаснее выключить показ всех неизвестных дисков.
        try
        {
            // The root of the Windows folder, such as "C:\", is trimmed to "C:" because
            // Win32_LogicalDisk.DeviceID has no trailing backslash.
            var sysLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');
            if (!string.IsNullOrEmpty(sysLetter))
                foreach (var n in DisksOfLetter(sysLetter))
                    Get(n).MarkSystem("папка Windows");
            using var parts = new ManagementObjectSearcher(Cimv2, new ObjectQuery("SELECT DiskIndex FROM Win32_DiskPartition WHERE BootPartition = TRUE"));
            foreach (ManagementObject m in parts.Get())
            {
                var d = Get(Convert.ToInt32(m["DiskIndex"]));
                // Одна пометка не делает диск неизвестным: любой съёмник, с которого запустили
                // спасательную Windows, тоже активный раздел.
                if (!d.LooksLikeCard) d.MarkSystem("активный раздел");
            }
        }
        catch (Exception e)
        {
            // If the system check fails partway, any marks already set stay, and every disk not on
            // a USB, SD or MMC bus is then hidden as well.
            errors.Add("системный диск: " + e.Message);
            // Раз не узнали, кто системный, против тех, кто неизвестен по шине, — закрываемся.
            foreach (var d in all.Values.Where(d => !CardBuses.Contains(d.Bus))) d.MarkSystem("не удалось проверить");
        }

        return all;
    }

    /// <summary>Буква в номера дисков, на которых лежат её разделы.</summary>
    private static IEnumerable<int> DisksOfLetter(string letter)
    {
        using var q = new ManagementObjectSearcher(Cimv2,
            new ObjectQuery("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + Wql(letter) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"));
        foreach (ManagementObject p in q.Get())
            yield return Convert.ToInt32(p["DiskIndex"]);
    }

    private static string Letters(int disk)
    {
        var letters = new SortedSet<string>();
        try
        {
            using var s = new ManagementObjectSearcher(Storage, new ObjectQuery($"SELECT DriveLetter FROM MSFT_Partition WHERE DiskNumber = {disk}"));
            foreach (ManagementObject p in s.Get())
            {
                // A partition with no letter returns '\0' or a space, which IsLetter rejects.
                var c = Convert.ToChar(p["DriveLetter"] ?? '\0');
                if (char.IsLetter(c)) letters.Add(c + ":");
            }
        }
        catch { /* нет MSFT_Partition — спросим cimv2 */ }
        // cimv2 is asked only when MSFT_Partition failed or gave no letters; the set keeps letters
        // sorted and unique.
        if (letters.Count == 0)
        {
            try
            {
                using var s = new ManagementObjectSearcher(Cimv2, new ObjectQuery($"SELECT DeviceID FROM Win32_DiskPartition WHERE DiskIndex = {disk}"));
                foreach (ManagementObject p in s.Get())
                {
                    using var q = new ManagementObjectSearcher(Cimv2,
                        new ObjectQuery($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{Wql(Convert.ToString(p["DeviceID"]) ?? "")}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"));
                    foreach (ManagementObject l in q.Get()) letters.Add((string)l["DeviceID"]);
                }
            }
            catch { }
        }
        // Multiple letters come out space-separated, for example "E: F:"; no letters gives an
        // empty string.
        return string.Join(" ", letters);
    }

    /// <summary>Экранирует значение для строкового литерала WQL.</summary>
    private static string Wql(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
