/*
 * Checks SupplierFileReader, which loads a supplier's price list from a local path or a URL, finds
 * the header row, maps the configured columns and turns each usable line into a
 * SupplierProductRow. The inputs cover CSV over HTTP with basic authentication, a Windows-1251 CSV
 * with commas and quoted numbers, an Excel workbook with title lines above its header, and column
 * names that fall back to known ones. CreateWorkbook builds the .xlsx in memory, so no fixture
 * file is needed.
 */
using System.Net;
using System.Text;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Alritix.Lite.Tests;

public sealed class SupplierFileReaderTests
{
    private static Supplier CreateSupplier(string priceUrl, string fileType) => new()
    {
        Name = "Альфа",
        PriceUrl = priceUrl,
        FileType = fileType,
        ArticleColumn = "Артикул",
        NameColumn = "Наименование",
        PriceColumn = "Цена",
        StockColumn = "Остаток",
    };

    [Fact]
    public async Task Reads_a_csv_link_with_basic_auth()
    {
        // The file is semicolon-separated with a decimal comma. The row without an article and the
        // row priced 0 are dropped, leaving A-1 at 1000.5.
        var csv = "Артикул;Наименование;Цена;Остаток\nA-1;Чайник;1000,5;7\n;Без артикула;100;1\nB-2;Без цены;0;5\n";
        // The handler answers only when the Authorization header carries "user:пароль" encoded in
        // UTF-8 and Base64, so a successful read shows that Login and Password became basic
        // credentials.
        var handler = new TestHandler((request, _) => request.Headers.Authorization?.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:пароль"))
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(csv)) }
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var reader = new SupplierFileReader(new HttpClient(handler));
        // "LINK" makes the reader treat PriceUrl as a web address.
        var supplier = CreateSupplier("https://supplier.test/price.csv", "LINK");
        supplier.Login = "user";
        supplier.Password = "пароль";

        var headers = await reader.GetHeadersAsync(supplier);
        var rows = await reader.DownloadAndParseAsync(supplier);

        Assert.Equal(["Артикул", "Наименование", "Цена", "Остаток"], headers);
        Assert.Equal([new SupplierProductRow("A-1", "Чайник", string.Empty, 1000.5m, 7)], rows);
        supplier.Login = "other";
        // Changing the login turns the answer into a 401, which surfaces as HttpRequestException
        // rather than as an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => reader.DownloadAndParseAsync(supplier));
    }

    [Fact]
    public async Task Reads_a_windows_1251_csv_with_commas()
    {
        // Code page 1251 is available on .NET only after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The fields are quoted because they contain commas. "1 250,75" becomes 1250.75, with the
        // space as group separator, and the stock "3,5" becomes 3.
        var csv = "Артикул,Наименование,Цена,Остаток\r\nК-1,Утюг,\"1 250,75\",\"3,5\"\r\n";
        var path = TestData.WriteFile(".csv", Encoding.GetEncoding(1251).GetBytes(csv));

        var rows = await new SupplierFileReader(new HttpClient()).DownloadAndParseAsync(CreateSupplier(path, "CSV"));

        Assert.Equal([new SupplierProductRow("К-1", "Утюг", string.Empty, 1250.75m, 3)], rows);
    }

    [Fact]
    public async Task Finds_the_header_row_of_an_excel_price_list()
    {
        // The header is the third row, below two title lines, and must still be found; the row
        // without an article is dropped.
        var path = TestData.WriteFile(".xlsx", CreateWorkbook(
            ["Прайс-лист ООО Альфа"],
            ["на 01.12.2026"],
            ["Артикул", "Наименование", "Цена", "Остаток"],
            ["A-1", "Чайник", "1500.5", "7"],
            ["", "Без артикула", "100", "1"]));
        var reader = new SupplierFileReader(new HttpClient());
        // The FileType of a new Supplier is its default, and here that default has to read the
        // .xlsx.
        var supplier = CreateSupplier(path, new Supplier().FileType);

        Assert.Equal(["Артикул", "Наименование", "Цена", "Остаток"], await reader.GetHeadersAsync(supplier));
        Assert.Equal([new SupplierProductRow("A-1", "Чайник", string.Empty, 1500.5m, 7)], await reader.DownloadAndParseAsync(supplier));
        // With no stock column configured, the reader still finds "Остаток" and reads 7.
        supplier.StockColumn = string.Empty;
        Assert.Equal(7, (await reader.DownloadAndParseAsync(supplier)).Single().Stock);
    }

    [Fact]
    public async Task Falls_back_to_known_column_names_and_names_a_missing_one()
    {
        var reader = new SupplierFileReader(new HttpClient());
        var supplier = CreateSupplier(TestData.WriteFile(".csv", Encoding.UTF8.GetBytes("Артикул;Цена;Остаток\nA-1;10;1\n")), "CSV");
        // "Стоимость" is not in the file, so the price column must fall back to "Цена". The
        // missing name and brand columns give the article as the name and an empty brand.
        supplier.PriceColumn = "Стоимость";
        supplier.BrandColumn = "Бренд";

        Assert.Equal([new SupplierProductRow("A-1", "A-1", string.Empty, 10m, 1)], await reader.DownloadAndParseAsync(supplier));
        supplier.PriceUrl = TestData.WriteFile(".csv", Encoding.UTF8.GetBytes("Артикул;Сумма;Остаток\nA-1;10;1\n"));
        // When neither the configured price header nor a known one is present, the error names the
        // configured column in guillemets.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => reader.DownloadAndParseAsync(supplier));

        Assert.Contains("«Стоимость»", error.Message);
    }

    /// <summary>
    /// Builds a one-sheet workbook in memory from rows of strings, writing each non-empty value as
    /// an inline-string cell.
    /// </summary>
    private static byte[] CreateWorkbook(params string[][] rows)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            for (var r = 0; r < rows.Length; r++)
            {
                // Empty values get no cell, so an empty first value leaves column A missing.
                // References are a letter plus the 1-based row, which covers up to 26 columns.
                var cells = rows[r]
                    .Select((value, c) => (value, c))
                    .Where(x => x.value.Length > 0)
                    .Select(x => new Cell { CellReference = $"{(char)('A' + x.c)}{r + 1}", DataType = CellValues.InlineString, InlineString = new InlineString(new Text(x.value)) });
                sheetData.Append(new Row(cells) { RowIndex = (uint)(r + 1) });
            }

            worksheetPart.Worksheet = new Worksheet(sheetData);
            workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Прайс" }));
        }

        // The package is written to the stream when the document is disposed at the end of the
        // using block, so ToArray must come after it.
        return stream.ToArray();
    }
}
