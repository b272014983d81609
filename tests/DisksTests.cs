/*
 * Runs Disks.List and Disks.Report against machine descriptions written as JSON, which the WMI
 * classes read from the file named by WMI_DATA at each query. The shared description covers
 * filtering, ordering and both sources of drive letters. The other tests remove namespaces or
 * classes to show what each failed query changes.
 */
namespace GarbeVan.Tests;

/// <summary>Disks через заглушку WMI: каждый тест пишет свой файл WMI_DATA.</summary>
public sealed class DisksTests : IDisposable
{
    /// <summary>
    /// A unique name per instance keeps tests from reading each other's file; the file exists only
    /// once a test writes it.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), $"wmi-{Guid.NewGuid():N}.json");

    // Disks 0-3 are left out (system, boot, zero size, not a card); 4 has an active partition and
    // its letter in MSFT_Partition, 5 has its letter only in cimv2.
    private const string Machine = """
        {
          "root\\Microsoft\\Windows\\Storage": {
            "MSFT_Disk": [
              { "Number": 5, "FriendlyName": "Slot", "Size": 500000000, "BusType": 12 },
              { "Number": 0, "FriendlyName": "Sys", "Size": 100, "BusType": 7, "IsSystem": true },
              { "Number": 1, "FriendlyName": "Boot", "Size": 100, "BusType": 7, "IsBoot": true },
              { "Number": 2, "FriendlyName": "Empty", "Size": 0, "BusType": 7 },
              { "Number": 3, "FriendlyName": "HDD", "Size": 100, "BusType": 11 },
              { "Number": 4, "FriendlyName": "Reader", "Size": 2000000000, "BusType": 7 }
            ],
            "MSFT_Partition": [ { "DiskNumber": 3, "DriveLetter": "D" }, { "DiskNumber": 4, "DriveLetter": "E" }, { "DiskNumber": 5 } ]
          },
          "root\\cimv2": {
            "Win32_DiskDrive": [],
            "Win32_DiskPartition": [
              { "DeviceID": "Disk #4, Partition #0", "DiskIndex": 4, "BootPartition": true },
              { "DeviceID": "Disk #5, Partition #0", "DiskIndex": 5, "BootPartition": false }
            ],
            "Win32_LogicalDisk": [ { "DeviceID": "F:" } ],
            "Win32_LogicalDiskToPartition": [
              { "Antecedent": "Win32_DiskPartition.DeviceID='Disk #5, Partition #0'", "Dependent": "Win32_LogicalDisk.DeviceID='F:'" }
            ]
          }
        }
        """;

    /// <summary>
    /// The variable is process-wide, and the file is read again at each query, so it is enough to
    /// set it before the file exists.
    /// </summary>
    public DisksTests() => Environment.SetEnvironmentVariable("WMI_DATA", _data);

    public void Dispose() => File.Delete(_data);

    [Fact]
    public void List_GivesOnlyCardsInDiskOrderWithLettersFromEitherSource()
    {
        File.WriteAllText(_data, Machine);
        // Disk 5 comes first in the JSON but second in the result, so List orders by disk number;
        // bus type 7 shows as USB and 12 as SD.
        Assert.Equal([new(4, "Reader", 2_000_000_000, "USB", "E:"), new(5, "Slot", 500_000_000, "SD", "F:")], Disks.List());
    }

    [Fact]
    public void Report_NamesEveryDiskWithItsVerdictUnderTheVersionLine()
    {
        File.WriteAllText(_data, Machine);
        var lines = Disks.Report().TrimEnd().Split(Environment.NewLine);
        Assert.StartsWith("JalroVex-Writer 1.0, ", lines[0]);
        // One line per disk, in number order; disk 4 is shown even though cimv2 marks its
        // partition as a boot partition.
        Assert.Collection(lines[1..],
            l => Assert.EndsWith("системный (Windows: системный), похож на карту, не показан", l),
            l => Assert.EndsWith("системный (Windows: загрузочный), похож на карту, не показан", l),
            l => Assert.StartsWith("Диск 2: Empty, 0 байт, шина USB", l),
            l => Assert.EndsWith("не системный, не карта, не показан", l),
            l => Assert.EndsWith("не системный, похож на карту, показан", l),
            l => Assert.StartsWith("Диск 5: Slot, 500000000 байт, шина SD", l));
    }

    [Fact]
    public void List_TakesNamesAndSizesFromCimv2WhenStorageIsAbsent()
    {
        File.WriteAllText(_data, """
            { "root\\cimv2": {
                "Win32_DiskDrive": [ { "Index": 1, "Model": " Card Reader ", "Size": 2000000000, "MediaType": "Removable Media", "InterfaceType": "USB", "PNPDeviceID": "USBSTOR\\DISK&VEN_X\\1" } ],
                "Win32_DiskPartition": [] } }
            """);
        // Without the Storage namespace the cimv2 drive is used: its model loses the spaces around
        // it, and with no partitions the letters stay empty.
        Assert.Equal([new(1, "Card Reader", 2_000_000_000, "USB", "")], Disks.List());
    }

    [Fact]
    public void List_ThrowsNamingTheFailuresWhenEveryQueryFails()
    {
        // An empty object has no namespaces, so every query fails, and the message joins the three
        // labelled errors with semicolons.
        File.WriteAllText(_data, "{}");
        var e = Assert.Throws<InvalidOperationException>(Disks.List);
        Assert.Equal("MSFT_Disk: Invalid namespace; Win32_DiskDrive: Invalid namespace; системный диск: Invalid namespace", e.Message);
    }

    [Fact]
    public void List_HidesDisksOffCardBusesWhenTheBootPartitionQueryFails()
    {
        // cimv2 here lacks Win32_DiskPartition, so the system-disk check fails; disk 1 on bus 7
        // stays listed, while disk 2 on bus 11 is hidden and reported as unchecked.
        File.WriteAllText(_data, """
            { "root\\Microsoft\\Windows\\Storage": { "MSFT_Disk": [
                  { "Number": 1, "FriendlyName": "Reader", "Size": 2000000000, "BusType": 7 },
                  { "Number": 2, "FriendlyName": "SD Card", "Size": 2000000000, "BusType": 11 } ] },
              "root\\cimv2": { "Win32_DiskDrive": [] } }
            """);
        Assert.Equal([1], Disks.List().Select(c => c.Number));
        Assert.Contains("Диск 2: SD Card, 2000000000 байт, шина SATA, носитель -, интерфейс -, -, системный (не удалось проверить), похож на карту, не показан", Disks.Report());
    }
}
