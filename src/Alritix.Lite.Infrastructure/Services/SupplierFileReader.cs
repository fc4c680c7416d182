/*
 * Loads a supplier's price list from an http or https URL or from a local .xlsx or .csv file, then
 * returns either its header names (GetHeadersAsync) or its product rows (DownloadAndParseAsync).
 * Both entry points pick the parser the same way, from the supplier's FileType, the source's
 * extension and, for "LINK", the ZIP signature of the downloaded bytes. The workbook path reads
 * only the first sheet, scores up to 50 rows to find the header row, and maps columns by
 * normalized header text. The CSV path decodes the bytes as UTF-8 or code page 1251, guesses the
 * delimiter, and takes the first record as the header. Both paths share header normalization,
 * candidate-name matching and culture-tolerant number parsing.
 */
namespace Alritix.Lite.Infrastructure.Services;

using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Globalization;

/// <summary>
/// Keeps no per-call state; the only field is the injected HttpClient.
/// </summary>
public sealed class SupplierFileReader : ISupplierFileReader
{
    /// <summary>
    /// Supplied from outside and never disposed here; it is used only when PriceUrl is an absolute
    /// http or https URI.
    /// </summary>
    private readonly HttpClient _httpClient;

    public SupplierFileReader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Fetches the file through DownloadFileAsync and chooses the parser by the same rules as
    /// DownloadAndParseAsync. It returns trimmed, non-blank header names in column order, with
    /// case-insensitive duplicates removed after the first.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetHeadersAsync(
        Supplier supplier,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(supplier.PriceUrl))
        {
            throw new InvalidOperationException(
                "У поставщика не задана ссылка или путь к файлу прайса.");
        }

        var content = await DownloadFileAsync(supplier, cancellationToken);

        var source = supplier.PriceUrl.Trim();
        // FileType is compared upper-cased, so "xlsx" and "XLSX" behave alike; for example, a
        // FileType of "link" with source "C:\prices\list.csv" takes the CSV branch.
        var logicalFileType = supplier.FileType.ToUpperInvariant();
        var extension = Path.GetExtension(source);

        // For "LINK", the bytes are also checked for the ZIP signature, because a URL need not end
        // in ".xlsx" yet can still serve a workbook.
        var isWorkbookFile = logicalFileType is "XLSX" or "LINK_XLSX" or "EXCEL" ||
            (logicalFileType == "LINK" && (string.Equals(
                extension,
                ".xlsx",
                StringComparison.OrdinalIgnoreCase) || IsZipWorkbook(content)));

        var isCsvFile = logicalFileType == "CSV" ||
            (logicalFileType == "LINK" && string.Equals(
                extension,
                ".csv",
                StringComparison.OrdinalIgnoreCase));

        // A workbook match wins first, then CSV; any remaining "LINK" is read as CSV, and any
        // other type throws NotSupportedException.
        return isWorkbookFile
            ? ParseHeadersFromWorkbook(content, supplier)
            : isCsvFile || logicalFileType == "LINK"
                ? ParseHeadersFromCsv(content)
                : throw new NotSupportedException(
                    $"Тип прайса {supplier.FileType} не поддерживается.");
    }

    /// <summary>
    /// Returns the raw bytes of the price file. It downloads them for an http or https URI and
    /// otherwise reads a local file, which must be fully qualified, must exist and must end in
    /// .xlsx or .csv.
    /// </summary>
    private async Task<byte[]> DownloadFileAsync(
        Supplier supplier,
        CancellationToken cancellationToken)
    {
        var source = supplier.PriceUrl.Trim();

        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);

            // Basic authentication is sent only when Login is non-blank; the header carries
            // "login:password" as UTF-8 in Base64.
            if (!string.IsNullOrWhiteSpace(supplier.Login))
            {
                var credentials = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(
                        $"{supplier.Login}:{supplier.Password}"));

                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic",
                        credentials);
            }

            // ResponseHeadersRead lets the status be checked before the body is read. A
            // non-success status throws HttpRequestException and no body is read; otherwise the
            // whole body is buffered into memory.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        // Anything that is not an absolute http or https URI is treated as a path; a relative path
        // is reported as not found even if it would resolve from the working directory.
        if (!Path.IsPathFullyQualified(source) || !File.Exists(source))
        {
            throw new FileNotFoundException(
                "Локальный файл прайса не найден.",
                source);
        }

        var localExtension = Path.GetExtension(source);

        // This extension check is independent of FileType, so every local source needs a .xlsx or
        // .csv extension, compared case-insensitively.
        if (!string.Equals(
                localExtension,
                ".xlsx",
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                localExtension,
                ".csv",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Локальный прайс должен быть файлом .xlsx или .csv.");
        }

        return await File.ReadAllBytesAsync(source, cancellationToken);
    }

    /// <summary>
    /// Opens the bytes read-only and returns the header cells of the row that FindHeaderRow picks.
    /// If no row in the first 50 scores at least 8, FindHeaderRow throws, so no headers are
    /// returned at all.
    /// </summary>
    private static IReadOnlyList<string> ParseHeadersFromWorkbook(
        byte[] content,
        Supplier supplier)
    {
        using var stream = new MemoryStream(content, writable: false);
        using var document = SpreadsheetDocument.Open(stream, false);

        var workbookPart = document.WorkbookPart
            ?? throw new InvalidDataException("В Excel-файле нет книги.");

        // Only the first sheet listed in the workbook is read; any later sheets are ignored.
        var firstSheet = workbookPart.Workbook.Sheets?
            .Elements<Sheet>()
            .FirstOrDefault()
            ?? throw new InvalidDataException("В Excel-файле нет листов.");

        var relationshipId = firstSheet.Id?.Value
            ?? throw new InvalidDataException(
                "У первого листа Excel-файла отсутствует идентификатор данных.");

        // The sheet's Id is a relationship id, resolved here to the part that holds the worksheet
        // XML.
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(relationshipId);

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidDataException("В файле прайса нет строк.");

        var rows = sheetData.Elements<Row>().ToList();

        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;

        // An empty sheet needs no separate check, because FindHeaderRow then scans no rows and
        // throws its missing-columns error.
        var (headerRowIndex, _) = FindHeaderRow(rows, sharedStrings, supplier);

        var headerRow = rows[headerRowIndex];

        return ReadRowValues(headerRow, sharedStrings)
            .Select(static x => x.Value.Trim())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Treats the first CSV record as the header row; the workbook-style header search is not used
    /// for CSV.
    /// </summary>
    private static IReadOnlyList<string> ParseHeadersFromCsv(byte[] content)
    {
        var text = DecodeText(content);
        var firstLine = text.Split('\n').FirstOrDefault() ?? string.Empty;

        // The delimiter is whichever of ';' and ',' occurs more often in the first line, and ties
        // go to ';'. For example, "Арт;Цена,руб;Остаток" has 2 semicolons against 1 comma, so ';'
        // is used; a line with neither also gets ';'.
        var delimiter =
            firstLine.Count(static x => x == ';') >= firstLine.Count(static x => x == ',')
                ? ";"
                : ",";

        using var textReader = new StringReader(text);
        // Setting the BadDataFound, MissingFieldFound and HeaderValidated callbacks to null stops
        // CsvHelper from throwing on bad quoting, short records and header validation.
        using var reader = new CsvReader(
            textReader,
            new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter,
                BadDataFound = null,
                MissingFieldFound = null,
                HeaderValidated = null
            });

        // CsvHelper needs Read before ReadHeader; an input with no records fails here with a clear
        // message.
        if (!reader.Read())
        {
            throw new InvalidDataException("В файле прайса нет строк.");
        }

        reader.ReadHeader();

        return (reader.HeaderRecord ?? Array.Empty<string>())
            .Select(static x => x.Trim())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns one SupplierProductRow per usable data row. It fetches the bytes with the same URL,
    /// authentication and local-file rules as DownloadFileAsync, then dispatches to ParseWorkbook
    /// or ParseCsv by the same type rules as GetHeadersAsync.
    /// </summary>
    public async Task<IReadOnlyList<SupplierProductRow>> DownloadAndParseAsync(
        Supplier supplier,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(supplier.PriceUrl))
        {
            throw new InvalidOperationException(
                $"У поставщика «{supplier.Name}» не задана ссылка на прайс.");
        }

        var source = supplier.PriceUrl.Trim();
        byte[] content;

        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);

            if (!string.IsNullOrWhiteSpace(supplier.Login))
            {
                var credentials = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(
                        $"{supplier.Login}:{supplier.Password}"));

                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic",
                        credentials);
            }

            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            content = await response.Content.ReadAsByteArrayAsync(
                cancellationToken);
        }
        else
        {
            if (!Path.IsPathFullyQualified(source) || !File.Exists(source))
            {
                throw new FileNotFoundException(
                    "Локальный файл прайса не найден.",
                    source);
            }

            var localExtension = Path.GetExtension(source);

            if (!string.Equals(
                    localExtension,
                    ".xlsx",
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    localExtension,
                    ".csv",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Локальный прайс должен быть файлом .xlsx или .csv.");
            }

            content = await File.ReadAllBytesAsync(source, cancellationToken);
        }

        // The type detection below must stay identical to the block in GetHeadersAsync, so that
        // the headers offered for mapping come from the same parser that reads the rows.
        var logicalFileType = supplier.FileType.ToUpperInvariant();
        var extension = Path.GetExtension(source);

        var isWorkbookFile = logicalFileType is "XLSX" or "LINK_XLSX" or "EXCEL" ||
            (logicalFileType == "LINK" && (string.Equals(
                extension,
                ".xlsx",
                StringComparison.OrdinalIgnoreCase) || IsZipWorkbook(content)));

        var isCsvFile = logicalFileType == "CSV" ||
            (logicalFileType == "LINK" && string.Equals(
                extension,
                ".csv",
                StringComparison.OrdinalIgnoreCase));

        return isWorkbookFile
            ? ParseWorkbook(content, supplier)
            : isCsvFile || logicalFileType == "LINK"
                ? ParseCsv(content, supplier)
                : throw new NotSupportedException(
                    $"Тип прайса {supplier.FileType} не поддерживается.");
    }

    /// <summary>
    /// Reads the first sheet, locates the header row, resolves the column indexes, and converts
    /// each later row into a product. Rows with a blank article or a non-positive price are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<SupplierProductRow> ParseWorkbook(
        byte[] content,
        Supplier supplier)
    {
        using var stream = new MemoryStream(content, writable: false);
        using var document = SpreadsheetDocument.Open(stream, false);

        var workbookPart = document.WorkbookPart
            ?? throw new InvalidDataException("В Excel-файле нет книги.");

        var firstSheet = workbookPart.Workbook.Sheets?
            .Elements<Sheet>()
            .FirstOrDefault()
            ?? throw new InvalidDataException("В Excel-файле нет листов.");

        var relationshipId = firstSheet.Id?.Value
            ?? throw new InvalidDataException(
                "У первого листа Excel-файла отсутствует идентификатор данных.");

        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(relationshipId);

        var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidDataException("В файле прайса нет строк.");

        var rows = sheetData.Elements<Row>().ToList();

        // This check gives an empty sheet its own "no rows" message instead of the missing-columns
        // error from FindHeaderRow.
        if (rows.Count == 0)
        {
            throw new InvalidDataException("В файле прайса нет строк.");
        }

        // The shared string table can be absent; ReadCellValue then returns the raw cell text.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;

        // Keys are normalized header texts, and values are 1-based column numbers as produced by
        // ColumnNameToIndex.
        var (headerRowIndex, columnIndexes) = FindHeaderRow(rows, sharedStrings, supplier);

        var headerRow = rows[headerRowIndex];
        // These original header texts are used only to list the available columns in
        // RequireColumn's error message.
        var displayHeaders = ReadRowValues(headerRow, sharedStrings)
            .Select(static x => x.Value.Trim())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Article, price and stock are required: the configured name is tried first, then the
        // listed fallbacks, and RequireColumn throws if none matches.
        var articleIndex = RequireColumn(
            columnIndexes,
            supplier.ArticleColumn,
            displayHeaders,
            "Артикул",
            "Арт",
            "ID",
            "Код");
        // The name column is looked up only when one is configured, even though FindHeaderRow
        // scores name fallbacks regardless; without it, the article doubles as the product name.
        var nameIndex = string.IsNullOrWhiteSpace(supplier.NameColumn)
            ? null
            : FindColumnOptional(columnIndexes, supplier.NameColumn, "Наименование", "Name", "Товар");
        var priceIndex = RequireColumn(
            columnIndexes,
            supplier.PriceColumn,
            displayHeaders,
            "Цена",
            "Price",
            "Стоимость");
        // Candidates are tried in the listed order, and each is tried as an exact and then a
        // partial match before the next, so the order decides which column wins.
        var stockIndex = RequireColumn(
            columnIndexes,
            supplier.StockColumn,
            displayHeaders,
            "Остаток",
            "Stock",
            "Цена2",
            "Наличие",
            "Кол-во",
            "Количество");
        var brandIndex = string.IsNullOrWhiteSpace(supplier.BrandColumn)
            ? null
            : FindColumnOptional(columnIndexes, supplier.BrandColumn, "Бренд", "Brand", "Трейдмарка");

        var result = new List<SupplierProductRow>();

        // Data starts on the row after the header, so title or banner rows above it are never read
        // as products.
        foreach (var row in rows.Skip(headerRowIndex + 1))
        {
            // Cells absent from the XML are missing from the dictionary, and ReadValue maps them
            // to an empty string. Two cells with the same column in one row make ToDictionary
            // throw ArgumentException.
            var values = ReadRowValues(row, sharedStrings)
                .ToDictionary(static x => x.Index, static x => x.Value);

            var article = ReadValue(articleIndex, values).Trim();

            if (string.IsNullOrWhiteSpace(article))
            {
                continue;
            }

            // A missing or unparseable price becomes 0 through ParseDecimal, so such rows are
            // skipped along with zero and negative prices.
            var price = ParseDecimal(ReadValue(priceIndex, values));

            if (price <= 0)
            {
                continue;
            }

            // A missing stock cell gives ParseStock an empty string and yields 0, and a missing
            // brand gives an empty string.
            result.Add(
                new SupplierProductRow(
                    article,
                    nameIndex is null ? article : ReadValue(nameIndex.Value, values),
                    brandIndex is null ? string.Empty : ReadValue(brandIndex.Value, values),
                    price,
                    ParseStock(ReadValue(stockIndex, values))));
        }

        return result;
    }

    private static string ReadValue(int index, Dictionary<int, string> values)
    {
        return values.TryGetValue(index, out var value)
            ? value.Trim()
            : string.Empty;
    }

    /// <summary>
    /// Scans at most the first 50 rows and scores each one by which columns it contains: article 4,
    /// price 4, stock 3, name 1 and brand 1, for a maximum of 13. It returns the best row's 0-based
    /// position in rows and its normalized header-to-column map.
    /// </summary>
    private static (int HeaderRowIndex, Dictionary<string, int> Columns)
        FindHeaderRow(
            IReadOnlyList<Row> rows,
            SharedStringTable? sharedStrings,
            Supplier supplier)
    {
        var bestHeaderRowIndex = -1;
        var bestScore = -1;
        Dictionary<string, int>? bestColumns = null;

        for (var rowIndex = 0;
            rowIndex < Math.Min(rows.Count, 50);
            rowIndex++)
        {
            // Headers are grouped by normalized text, so a repeated header maps to its leftmost
            // column. Texts that normalize to nothing, such as "---", are dropped.
            var columns = ReadRowValues(rows[rowIndex], sharedStrings)
                .Where(static x => !string.IsNullOrWhiteSpace(x.Value))
                .GroupBy(static x => NormalizeHeader(x.Value))
                .Where(static x => !string.IsNullOrWhiteSpace(x.Key))
                .ToDictionary(
                    static x => x.Key,
                    static x => x.First().Index);

            if (columns.Count == 0)
            {
                continue;
            }

            var score = 0;

            // FindColumnOptional skips a blank configured name, so an unconfigured column can
            // still score through its fallbacks.
            if (FindColumnOptional(columns, supplier.ArticleColumn, "Артикул", "Арт", "ID", "Код") is not null)
            {
                score += 4;
            }

            if (FindColumnOptional(columns, supplier.PriceColumn, "Цена", "Price", "Стоимость") is not null)
            {
                score += 4;
            }

            if (FindColumnOptional(columns, supplier.StockColumn, "Остаток", "Stock", "Цена2", "Наличие", "Кол-во", "Количество") is not null)
            {
                score += 3;
            }

            if (FindColumnOptional(columns, supplier.NameColumn, "Наименование", "Name", "Товар") is not null)
            {
                score += 1;
            }

            if (FindColumnOptional(columns, supplier.BrandColumn, "Бренд", "Brand", "Трейдмарка") is not null)
            {
                score += 1;
            }

            // Only a strictly higher score replaces the best row, so among equal scores the
            // earliest row is kept.
            if (score > bestScore)
            {
                bestScore = score;
                bestHeaderRowIndex = rowIndex;
                bestColumns = columns;
            }

            // A score of 11 means article, price and stock were all found (4+4+3), so scanning
            // stops there.
            if (score >= 11)
            {
                break;
            }
        }

        // The threshold of 8 accepts article plus price (4+4). It also accepts price, stock, name
        // and brand (4+3+1+1 = 9) with no article; in that case RequireColumn in ParseWorkbook
        // throws later.
        if (bestHeaderRowIndex < 0 || bestColumns is null || bestScore < 8)
        {
            throw new InvalidDataException(
                "В Excel-файле не найдены обязательные колонки: Артикул, Цена, Остаток.");
        }

        return (bestHeaderRowIndex, bestColumns);
    }

    /// <summary>
    /// Returns (column number, text) pairs only for cells present in the XML, so empty cells are
    /// usually absent rather than blank. Cells without a reference are skipped.
    /// </summary>
    private static IReadOnlyList<(int Index, string Value)> ReadRowValues(
        Row row,
        SharedStringTable? sharedStrings)
    {
        var values = new List<(int Index, string Value)>();

        foreach (var cell in row.Elements<Cell>())
        {
            var reference = cell.CellReference?.Value;

            if (string.IsNullOrWhiteSpace(reference))
            {
                continue;
            }

            var index = ColumnNameToIndex(reference);

            values.Add((index, ReadCellValue(cell, sharedStrings)));
        }

        return values;
    }

    private static string ReadCellValue(Cell cell, SharedStringTable? sharedStrings)
    {
        // An inline string is taken from its single Text element, or otherwise by concatenating
        // the text of all its runs.
        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.Text?.Text ??
                string.Concat(
                    cell.InlineString?.Descendants<Text>()
                        .Select(static x => x.Text) ??
                    Enumerable.Empty<string>());
        }

        var rawValue = cell.CellValue?.Text ?? string.Empty;

        // A shared-string cell stores an index into the table, looked up by position. An index
        // past the end yields an empty string. If there is no table or the index does not parse,
        // execution falls through and returns the raw index text.
        if (cell.DataType?.Value == CellValues.SharedString &&
            int.TryParse(rawValue, out var stringIndex) &&
            sharedStrings is not null)
        {
            return sharedStrings.Elements<SharedStringItem>()
                .ElementAtOrDefault(stringIndex)?.InnerText ?? string.Empty;
        }

        // Boolean cells become the literal "Да" for 1 and "Нет" for anything else.
        if (cell.DataType?.Value == CellValues.Boolean)
        {
            return rawValue == "1" ? "Да" : "Нет";
        }

        // Numbers, dates and cached formula results come back as stored text, so a date appears as
        // its serial number.
        return rawValue;
    }

    /// <summary>
    /// Converts the letter prefix of a reference to a 1-based column number and stops at the first
    /// non-letter. For example, "AB12" gives 1 for A, then 1*26+2 = 28 for B; "Z3" gives 26 and
    /// "AA1" gives 27.
    /// </summary>
    private static int ColumnNameToIndex(string cellReference)
    {
        var value = 0;

        foreach (var letter in cellReference)
        {
            if (!char.IsLetter(letter))
            {
                break;
            }

            value = value * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
        }

        return value;
    }

    /// <summary>
    /// Reads the first CSV record as the header and resolves the header names once. Each later
    /// record then becomes a product, skipped when the article is blank or the price is not
    /// positive.
    /// </summary>
    private static IReadOnlyList<SupplierProductRow> ParseCsv(
        byte[] content,
        Supplier supplier)
    {
        var text = DecodeText(content);

        var firstLine = text.Split('\n').FirstOrDefault() ?? string.Empty;

        var delimiter =
            firstLine.Count(static x => x == ';') >= firstLine.Count(static x => x == ',')
                ? ";"
                : ",";

        using var textReader = new StringReader(text);
        using var reader = new CsvReader(
            textReader,
            new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter,
                BadDataFound = null,
                MissingFieldFound = null,
                HeaderValidated = null
            });

        reader.Read();
        reader.ReadHeader();

        var headers = reader.HeaderRecord
            ?? throw new InvalidDataException("В CSV-файле не найдена строка заголовков.");

        // This array is parallel to headers, so a match found in normalized form returns the
        // original header text that GetField expects.
        var normalizedHeaders = headers.Select(NormalizeHeader).ToArray();

        // These CSV fallback lists differ from the workbook ones: the article fallbacks exclude
        // "Код", price adds "Цена1", stock omits "Остаток" and "Цена2", and brand omits "Бренд".
        var articleHeader = RequireHeader(
            supplier.ArticleColumn,
            headers,
            normalizedHeaders,
            "Артикул",
            "Арт",
            "ID");
        var nameHeader = string.IsNullOrWhiteSpace(supplier.NameColumn)
            ? null
            : FindHeader(supplier.NameColumn, headers, normalizedHeaders, "Наименование", "Name", "Товар");
        var priceHeader = RequireHeader(
            supplier.PriceColumn,
            headers,
            normalizedHeaders,
            "Цена",
            "Цена1",
            "Стоимость");
        var stockHeader = RequireHeader(
            supplier.StockColumn,
            headers,
            normalizedHeaders,
            "Stock",
            "Наличие",
            "Кол-во",
            "Количество");
        var brandHeader = string.IsNullOrWhiteSpace(supplier.BrandColumn)
            ? null
            : FindHeader(supplier.BrandColumn, headers, normalizedHeaders, "Brand", "Трейдмарка");

        var result = new List<SupplierProductRow>();

        // Fields are read by original header name; a null field is treated as empty for the
        // article and falls back to the article or an empty string for name and brand.
        while (reader.Read())
        {
            var article = reader.GetField(articleHeader)?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(article))
            {
                continue;
            }

            var price = ParseDecimal(reader.GetField(priceHeader));

            if (price <= 0)
            {
                continue;
            }

            result.Add(
                new SupplierProductRow(
                    article,
                    nameHeader is null
                        ? article
                        : reader.GetField(nameHeader)?.Trim() ?? article,
                    brandHeader is null
                        ? string.Empty
                        : reader.GetField(brandHeader)?.Trim() ?? string.Empty,
                    price,
                    ParseStock(reader.GetField(stockHeader))));
        }

        return result;
    }

    /// <summary>
    /// Tries an exact match of the normalized configured name, then FindColumnOptional over that
    /// name and the fallbacks. If nothing matches, it throws InvalidDataException with the
    /// configured name.
    /// </summary>
    private static int RequireColumn(
        Dictionary<string, int> columns,
        string preferred,
        IReadOnlyList<string>? displayHeaders = null,
        params string[] fallback)
    {
        var normalized = NormalizeHeader(preferred);

        if (!string.IsNullOrWhiteSpace(normalized) &&
            columns.TryGetValue(normalized, out var index))
        {
            return index;
        }

        if (FindColumnOptional(columns, preferred, fallback) is { } fallbackIndex)
        {
            return fallbackIndex;
        }

        // The error lists the original headers when given, otherwise the normalized keys; at most
        // 20 are listed, followed by "; ..." when there are more.
        var headers = displayHeaders is { Count: > 0 }
            ? displayHeaders
            : [.. columns.Keys];

        var availableHeaders = string.Join("; ", headers.Take(20));

        if (headers.Count > 20)
        {
            availableHeaders += "; ...";
        }

        throw new InvalidDataException(
            $"В файле прайса не найдена колонка «{preferred}». Найдены: {availableHeaders}");
    }

    /// <summary>Ищет колонку по точному или частичному совпадению, но не бросает исключение.</summary>
    private static int? FindColumnOptional(
        Dictionary<string, int> columns,
        string preferred,
        params string[] fallback)
    {
        // Blank candidates, including an unconfigured preferred name, are dropped, and the rest
        // are tried in order.
        var candidates = new[] { preferred }.Concat(fallback).Where(static x => !string.IsNullOrWhiteSpace(x));

        foreach (var candidate in candidates)
        {
            var normalized = NormalizeHeader(candidate);

            if (columns.TryGetValue(normalized, out var index))
            {
                return index;
            }

            // A partial match takes the first key that contains the candidate. For example, "Цена,
            // руб." normalizes to "ценаруб", which matches the candidate "цена".
            var partial = columns.FirstOrDefault(x =>
                x.Key.Contains(normalized, StringComparison.Ordinal));

            if (!string.IsNullOrWhiteSpace(partial.Key))
            {
                return partial.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits. For example, "Кол-во, шт." becomes
    /// "колвошт", so spacing, punctuation and case never affect matching.
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return new string(
            value.ToLowerInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
    }

    /// <summary>
    /// Removes non-breaking spaces and tries the ru-RU culture first, where the comma is the
    /// decimal separator, so "1 234,50" parses as 1234.50. Text that ru-RU cannot parse is retried
    /// with the invariant culture, where the dot is the decimal separator. Text that neither
    /// culture accepts returns 0.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        var normalized = (value ?? string.Empty)
            .Trim()
            .Replace("\u00a0", string.Empty);

        if (decimal.TryParse(
                normalized,
                NumberStyles.Any,
                CultureInfo.GetCultureInfo("ru-RU"),
                out var parsed))
        {
            return parsed;
        }

        if (decimal.TryParse(
                normalized,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return parsed;
        }

        return 0;
    }

    private static int ParseStock(string? value)
    {
        // Rounds down and clamps at zero: "12,7" gives 12 and "-3" gives 0. A value beyond the int
        // range makes the decimal-to-int cast throw OverflowException.
        return (int)Math.Max(0, Math.Floor(ParseDecimal(value)));
    }

    /// <summary>
    /// Checks for the ZIP local-header signature "PK" that every .xlsx package starts with.
    /// </summary>
    private static bool IsZipWorkbook(byte[] content)
    {
        return content.Length > 3 &&
            content[0] == 0x50 &&
            content[1] == 0x4B;
    }

    private static string DecodeText(byte[] content)
    {
        // Registering the code-pages provider makes code page 1251 available on .NET Core; the
        // registration runs on each call.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Invalid UTF-8 bytes decode to U+FFFD, so finding that character triggers the fallback to
        // Windows-1251 (Cyrillic).
        var text = System.Text.Encoding.UTF8.GetString(content);

        if (!text.Contains('\uFFFD'))
        {
            return text;
        }

        return System.Text.Encoding.GetEncoding(1251).GetString(content);
    }

    // ---------- CSV header helpers ----------

    private static string RequireHeader(
        string preferred,
        string[] headers,
        string[] normalizedHeaders,
        params string[] fallback)
    {
        // Only the configured name is tried as an exact match here, and an empty normalized name
        // never counts as a match.
        var normalized = NormalizeHeader(preferred);
        var exactIndex = Array.FindIndex(normalizedHeaders, h => h == normalized);

        if (exactIndex >= 0 && normalized.Length > 0)
        {
            return headers[exactIndex];
        }

        if (FindHeader(preferred, headers, normalizedHeaders, fallback) is { } fallbackHeader)
        {
            return fallbackHeader;
        }

        var available = string.Join("; ", headers.Take(20));

        if (headers.Length > 20)
        {
            available += "; ...";
        }

        throw new InvalidDataException(
            $"В файле прайса не найдена колонка «{preferred}». Найдены: {available}");
    }

    /// <summary>
    /// Returns the original text of the first header that equals or contains a normalized
    /// candidate, trying candidates in order. It returns null when none matches.
    /// </summary>
    private static string? FindHeader(
        string preferred,
        string[] headers,
        string[] normalizedHeaders,
        params string[] fallback)
    {
        var candidates = new[] { preferred }.Concat(fallback).Where(static x => !string.IsNullOrWhiteSpace(x));

        foreach (var candidate in candidates)
        {
            var normalized = NormalizeHeader(candidate);

            // Contains already covers equality, so within one candidate the leftmost header that
            // holds it wins, even over a later exact match.
            var index = Array.FindIndex(normalizedHeaders, h => h == normalized || h.Contains(normalized));

            if (index >= 0)
            {
                return headers[index];
            }
        }

        return null;
    }
}
