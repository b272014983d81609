using GarbeVan;

// Runs every job of the library in turn: the disk report and the card list, the frequency check,
// then the image description, its download into the cache and a read of the image.
Console.Write(Disks.Report());
try
{
    var cards = Disks.List();
    if (cards.Count == 0) Console.WriteLine("Карт памяти не найдено.");
    foreach (var card in cards) Console.WriteLine(card);
}
catch (InvalidOperationException e) { Console.WriteLine(e.Message); }

var hz = args.Length > 0 ? Freq.Parse(args[0]) : null;
if (hz is not { } freq)
{
    Console.WriteLine(Freq.RangesText);
    return 1;
}
Console.WriteLine($"Частота {Freq.Format(freq)} МГц");

var info = await ImageSource.GetInfo(CancellationToken.None);
var shown = -1L;
var image = await ImageSource.Ensure(info, (done, total, _) =>
{
    // One line a phase: the percent is rewritten in place and the line ends at 100 %.
    var percent = done * 100 / total;
    if (percent != shown || done == total) Console.Write($"\r{shown = percent}%");
    if (done == total) Console.WriteLine();
}, Console.WriteLine, CancellationToken.None);

using var stream = image.Open();
var buffer = new byte[1 << 20];
long read = 0;
for (int n; (n = stream.Read(buffer)) > 0;) read += n;
Console.WriteLine($"Образ {image.Path}: прочитано {read} байт");
return 0;
