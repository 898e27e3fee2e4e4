// 例子: 列出打印机, 在第一台上打印一张标签(文字, CODE_128 条码, 二维码), 再输出打印结果
// mono PrintLabel.exe lp|sp|tp|t50pro 文字 [表格文件(tp: 每行一张, 取第一列)]
using System;
using System.Collections.Generic;
using LP = Vellevia.LP.SDK;
using SP = Vellevia.SP.SDK;
using T50 = Vellevia.T50PRO.SDK;
using TP = Vellevia.TP.SDK;

class Program
{
    /// <summary>
    /// Main returns 2 when fewer than two arguments are given, 1 when no printer is found or
    /// DoPrint returns false, and 0 when DoPrint returns true.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: PrintLabel lp|sp|tp|t50pro TEXT [SPREADSHEET]");
            return 2;
        }
        string text = args[1];
        // Any first argument other than lp, sp or tp lists T50PRO devices and matches the default
        // branch below, so a value such as "foo" is handled as t50pro.
        List<string> paths = args[0] == "lp" ? LP.LPPrintUtil.GetDevicePaths()
            : args[0] == "sp" ? SP.SPPrintUtil.GetDevicePaths()
            : args[0] == "tp" ? TP.TPPrintUtil.GetDevicePaths()
            : T50.T50PROPrintUtil.GetDevicePaths();
        Console.WriteLine("printers: " + string.Join(", ", paths));
        // With no devices, "printers: " is printed with an empty list and nothing is sent to a
        // printer.
        if (paths.Count == 0)
        {
            return 1;
        }
        // Only the first device returned by the SDK is used, even when several are listed.
        string path = paths[0];
        Console.WriteLine("printing on " + path);
        bool queued;
        switch (args[0])
        {
            case "lp":
                // The LP page sets Width 40: the text sits at the top left, the barcode starts
                // below it at Y 7, and the QR code sits to the right at X 25. All three encode the
                // same text.
                queued = LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter
                {
                    PrintSet = new LP.SDKPrintSet(),
                    PrintPages = new List<LP.SDKPrintPage> { new LP.SDKPrintPage { Width = 40, DrawObjects = new List<LP.SDKPrintPageDrawObject>
                    {
                        new LP.SDKPrintPageDrawObject { Format = "TEXT", Content = text, X = 1, Y = 0, Width = 20, Height = 6, FontName = "Arial", FontSize = "4" },
                        new LP.SDKPrintPageDrawObject { Format = "CODE_128", Content = text, X = 1, Y = 7, Width = 22, Height = 12, FontSize = "2" },
                        new LP.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, X = 25, Y = 1, Width = 14, Height = 14 },
                    } } }
                }, path);
                // The result is read right after DoPrint for the same device path and then passed
                // to Show.
                Show(queued, LP.LPPrintUtil.GetPrintResult(path));
                break;
            case "sp":
                queued = SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter
                {
                    PrintSet = new SP.SDKPrintSet(),
                    PrintPages = new List<SP.SDKPrintPage> { new SP.SDKPrintPage { DrawObjects = new List<SP.SDKPrintPageDrawObject>
                    {
                        new SP.SDKPrintPageDrawObject { Format = "TEXT", Content = text, X = 2, Y = 2, Width = 30, Height = 8, FontName = "Arial", FontSize = "5" },
                        new SP.SDKPrintPageDrawObject { Format = "CODE_128", Content = text, X = 2, Y = 12, Width = 30, Height = 14, FontSize = "3" },
                        new SP.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, X = 34, Y = 4, Width = 14, Height = 14 },
                    } } }
                }, path);
                Show(queued, SP.SPPrintUtil.GetPrintResult(path));
                break;
            case "tp":
                // ColumnIndex 0 is used together with ExcelFilePath when a third argument is
                // given. Without one, the column is -1 and the file path is null.
                int column = args.Length > 2 ? 0 : -1;
                // The tp layout puts all three objects on one row at Y 0, each 8 high: text spans
                // X 1 to 19, the barcode 20 to 42 and the QR code 44 to 52, all inside page width
                // 60. PrintHeightdot is set only for this model.
                queued = TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter
                {
                    PrintSet = new TP.SDKPrintSet { PrintHeightdot = 96 },
                    PrintPages = new List<TP.SDKPrintPage> { new TP.SDKPrintPage { Width = 60, ExcelFilePath = args.Length > 2 ? args[2] : null, DrawObjects = new List<TP.SDKPrintPageDrawObject>
                    {
                        new TP.SDKPrintPageDrawObject { Format = "TEXT", Content = text, ColumnIndex = column, X = 1, Y = 0, Width = 18, Height = 8, FontName = "Arial", FontSize = "4" },
                        new TP.SDKPrintPageDrawObject { Format = "CODE_128", Content = text, ColumnIndex = column, X = 20, Y = 0, Width = 22, Height = 8, FontSize = "1.5" },
                        new TP.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, ColumnIndex = column, X = 44, Y = 0, Width = 8, Height = 8 },
                    } } }
                }, path);
                Show(queued, TP.TPPrintUtil.GetPrintResult(path));
                break;
            default:
                // The T50PRO branch uses a parameter type named SDKSPParamter and the same
                // coordinates as the sp branch.
                queued = T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter
                {
                    PrintSet = new T50.SDKPrintSet(),
                    PrintPages = new List<T50.SDKPrintPage> { new T50.SDKPrintPage { DrawObjects = new List<T50.SDKPrintPageDrawObject>
                    {
                        new T50.SDKPrintPageDrawObject { Format = "TEXT", Content = text, X = 2, Y = 2, Width = 30, Height = 8, FontName = "Arial", FontSize = "5" },
                        new T50.SDKPrintPageDrawObject { Format = "CODE_128", Content = text, X = 2, Y = 12, Width = 30, Height = 14, FontSize = "3" },
                        new T50.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, X = 34, Y = 4, Width = 14, Height = 14 },
                    } } }
                }, path);
                Show(queued, T50.T50PROPrintUtil.GetPrintResult(path));
                break;
        }
        // The exit code depends only on DoPrint's return value and not on the State read from the
        // print result.
        return queued ? 0 : 1;
    }

    /// <summary>
    /// The result is typed as object so one method can serve the four SDK result types, reading
    /// properties by name through reflection.
    /// </summary>
    static void Show(bool queued, object result)
    {
        Console.WriteLine($"DoPrint: {queued}");
        if (result == null)
        {
            Console.WriteLine("no print result for this printer");
            return;
        }
        // Properties whose value is null come out as empty text in the line below, because the
        // interpolation prints nothing for them.
        string Get(string name) => result.GetType().GetProperty(name).GetValue(result)?.ToString();
        // This prints the printed page count against the total page count, for example "printed 1
        // of 1".
        Console.WriteLine($"State: {Get("State")}, PrintDes: {Get("PrintDes")}, ErrorMsg: {Get("ErrorMsg")}, printed {Get("DevPrintedPageCount")} of {Get("PrintPageTotalCount")}");
    }
}
