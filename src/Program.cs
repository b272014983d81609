/*
 * Holds one disk's number, model, byte size, bus and drive letters, and builds a Russian display
 * label from them.
 */
using Microsoft.Win32;
using System.Management;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace GarbeVan;

public sealed record CardDisk(int Number, string Model, long Size, string Bus, string Letters)
{
    /// <summary>
    /// Decimal units: 512000000 gives 512 МБ; 31914983424 gives 31,9 ГБ, with the comma forced by
    /// Replace.
    /// </summary>
    public string SizeText => Size < 1_000_000_000L
        ? $"{Size / 1_000_000.0:0} МБ"
        : $"{Size / 1_000_000_000.0:0.#} ГБ".Replace('.', ',');
    
    public override string ToString()
    {
        // Empty Letters drops the drive part.
        string letter = Letters.Length > 0 ? $", диск {Letters}" : "";
        return $"{Model}, {SizeText}{letter}";
    }
}
