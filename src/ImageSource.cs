using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;


namespace GarbeVan;


// Инфо: Где взять образ JalroVex Pi и как его скачать, продолжая после обрыва.
//
public static class ImageSource
{
	// Инфо: Файл-описание: где лежит и проверочные данные образа
	// (переменная окружения JALROVEX_MANIFEST_URL, если задана, указывает на другой сервер)
	public static string ManifestUrl => Environment.GetEnvironmentVariable("JALROVEX_MANIFEST_URL") ?? "https://dl.calrorex.example/jalrovex-pi.json";


	// Инфо: Общий клиент; скачивание не обрывается по общему времени, сколько бы оно ни длилось.
	//
	public static readonly HttpClient Http;

	static ImageSource()
	{
		Http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) });
		// Инфо: никакого общего времени на закачку: зависание ловим далее — по отсутствию данных
		// в течение минуты
		//
		Http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
		Http.DefaultRequestHeaders.UserAgent.ParseAdd("JalroVex-Writer/1.0");
	}

	// Инфо: Где лежать скачанному образу (часть ещё недокачанного, отсюда же продолжает)
	//
	public static string CacheDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalroRex", "JalroVex");

	// Инфо: Получить с сервера файл-описание образа
	//
	public static async Task<ImageInfo> GetInfo(CancellationToken ct)
	{
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		cts.CancelAfter(TimeSpan.FromSeconds(30));
		ImageInfo info = await Http.GetFromJsonAsync<ImageInfo>(ManifestUrl, cts.Token)
		                 ?? throw new IOException("Сервер не отдал описание образа");
		// Sha returns lowercase hex, so the manifest checksum must be 64 lowercase hex characters
		// to ever match.
		if (string.IsNullOrEmpty(info.Url) || info.Size <= 0 || info.Sha256.Length != 64)
		{
			throw new IOException("Описание образа на сервере неполное");
		}
		return info;
	}

	// Инфо: Привести кэш к состоянию "всё ок": уже скачанный файл нужного размера
	// проверяем по SHA, недокачанный остаётся и будет продолжен, прочие файлы в кэше — под нож
	public static async Task<ImageFile> Ensure(ImageInfo info, Action<long, long, double> progress,
	                                           Action<string> status, CancellationToken ct)
	{
		Directory.CreateDirectory(CacheDir);

		string name = Path.GetFileName(new Uri(info.Url).LocalPath);
		string file = Path.Combine(CacheDir, name);
		string part = file + ".part";

		if (File.Exists(file) && new FileInfo(file).Length == info.Size)
		{
			status("Образ уже скачан раньше, проверяю его");
			string sumOld = await Sha(file, info.Size, progress, ct);
			if (sumOld == info.Sha256)
			{
				return new ImageFile(file, 0, info.Size);
			}
			File.Delete(file);
		}

		// Runs after the cached copy check, so the finished file survives here only if it passed;
		// the partial download is kept for resuming.
		foreach (string stray in Directory.GetFiles(CacheDir))
		{
			if (stray != part && stray != file)
			{
				TryDelete(stray);
			}
		}

		// Инфо: Скачивания обрываются: интернет моргнул, сервер замолчал. Пробуем до 30 раз,
		// каждый раз продолжая с места обрыва
		//
		for (int attempt = 1; ; attempt++)
		{
			try
			{
				await Download(info, part, progress, status, ct);
				break;
			}
			catch (Exception ex) when ((ex is IOException || ex is HttpRequestException || ex is TaskCanceledException)
			                           && !ct.IsCancellationRequested && attempt < 30)
			{
				status($"Связь прервалась, продолжу скачивание через 5 секунд (попытка {attempt + 1})");
				await Task.Delay(5000, ct);
			}
		}

		status("Образ скачан, проверяю контрольную сумму");
		string sum = await Sha(part, info.Size, progress, ct);
		if (sum != info.Sha256)
		{
			// A bad checksum deletes the partial file so the next run starts from zero instead of
			// resuming corrupt data.
			TryDelete(part);
			throw new IOException("Скачанный образ повреждён: контрольная сумма не совпала. Запустите запись ещё раз, образ скачается заново.");
		}
		File.Move(part, file, true);
		return new ImageFile(file, 0, info.Size);
	}

	// Инфо: Качать образ в .part-файл, докачивая его с того места, где оборвалось
	private static async Task Download(ImageInfo info, string part, Action<long, long, double> progress,
	                                   Action<string> status, CancellationToken ct)
	{
		// A .part longer than the expected size cannot be resumed and is discarded; one of exactly
		// the expected size needs no request at all.
		long have = File.Exists(part) ? new FileInfo(part).Length : 0;
		if (have > info.Size)
		{
			File.Delete(part);
			have = 0;
		}
		if (have == info.Size)
		{
			return;
		}

		using HttpRequestMessage req = new(HttpMethod.Get, info.Url);
		if (have > 0)
		{
			req.Headers.Range = new RangeHeaderValue(have, null);
		}
		using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
		// A ranged request answered with anything but 206 (for example 200 with the whole body)
		// restarts from zero, so the .part file is recreated instead of appended to.
		if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
		{
			have = 0;
		}
		resp.EnsureSuccessStatusCode();
		status(have > 0 ? "Продолжаю скачивание образа" : "Скачиваю образ");

		await using Stream src = await resp.Content.ReadAsStreamAsync(ct);
		await using FileStream dst = new(part, have > 0 ? FileMode.Append : FileMode.Create,
		                                 FileAccess.Write, FileShare.None, 64 * 1024);
		byte[] buf = new byte[1024 * 1024];
		Stopwatch sw = Stopwatch.StartNew();
		long startHave = have;
		for (;;)
		{
			using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Idle timeout is per read: a fresh 60-second window for every chunk, so a long but
			// steady download is never cut off, while a silent server is.
			idle.CancelAfter(TimeSpan.FromSeconds(60));
			int n;
			try
			{
				n = await src.ReadAsync(buf, idle.Token);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				throw new IOException("Сервер перестал отвечать");
			}
			if (n == 0)
			{
				break;
			}
			await dst.WriteAsync(buf.AsMemory(0, n), ct);
			have += n;
			// Speed counts only bytes of this attempt, and the divisor is at least 0.5 s to avoid
			// huge values right after start; 2 MB in 0.1 s reports 4 MB/s.
			progress(have, info.Size, (have - startHave) / Math.Max(0.5, sw.Elapsed.TotalSeconds));
		}
		// A stream that ends early without an error still counts as a break, so the next attempt
		// resumes from the bytes already written.
		if (have < info.Size)
		{
			throw new IOException("Скачивание оборвалось");
		}
	}

	// Инфо: Контрольная сумма файла, чтобы не записать битый образ
	//
	private static async Task<string> Sha(string path, long total, Action<long, long, double> progress, CancellationToken ct)
	{
		using SHA256 sha = SHA256.Create();
		await using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
		byte[] buf = new byte[4 * 1024 * 1024];
		long done = 0;
		int n;
		while ((n = await fs.ReadAsync(buf, ct)) > 0)
		{
			sha.TransformBlock(buf, 0, n, null, 0);
			done += n;
			progress(done, total, 0);
		}
		// The hash is valid only after the final block; Hash is null before this call.
		sha.TransformFinalBlock(System.Array.Empty<byte>(), 0, 0);
		return Convert.ToHexStringLower(sha.Hash!);
	}

	private static void TryDelete(string f)
	{
		try { File.Delete(f); } catch { /* неважно */ }
	}
}
