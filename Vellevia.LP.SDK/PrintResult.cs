/*
 * Plain data holder for a print outcome: error and description text, device state, and page
 * counts.
 */
namespace Vellevia.LP.SDK
{
   public class PrintResult
    {
        public string ErrorMsg { get; set; }

        public string PrintDes { get; set; }

        public DeviceState State { get; set; }

        public int DevPrintedPageCount { get; set; }
        public int PrintPageTotalCount { get; set; }
    }

}
