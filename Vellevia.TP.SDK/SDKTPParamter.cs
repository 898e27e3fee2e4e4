using System.Collections.Generic;
using System.Drawing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Vellevia.TP.SDK
{
    /// <summary>
    /// TAPE打印相关参数
    /// </summary>
    public class SDKTPParamter
    {
        /// <summary>
        /// 打印属性设置
        /// </summary>
        public SDKPrintSet PrintSet { get; set; }
        /// <summary>
        /// 打印页列表[目前只支持单页打印]
        /// </summary>
        public List<SDKPrintPage> PrintPages { get; set; }

        /// <summary>
        /// Leaves PrintSet and PrintPages null, with no default instance or empty list created
        /// here. Callers must assign both before the parameters are read. PrintPages is documented
        /// as supporting only a single page, so a list with more than one page is outside the
        /// stated support.
        /// </summary>
        public SDKTPParamter()
        {

        }
    }

    /// <summary>
    /// 打印设置
    /// </summary>
    public class SDKPrintSet
    {
        /// <summary>
        /// 材料编号
        /// </summary>
        public int MaterialCode { get; set; } = 5;


        /// <summary>
        /// 材料高度,单位 毫米
        /// </summary>
        public float MaterialHeightmm { get; set; } = 7;
        /// <summary>
        /// 打印高度,单位 点
        /// </summary>
        public int PrintHeightdot { get; set; } = 60;
        /// <summary>
        /// 切断类型 1:切100% 2:切50%
        /// </summary>
        public int CutType { get; set; } = 1;
        /// <summary>
        /// 浓度,设置范围1-6
        /// </summary>
        public int Deepness { get; set; } = 4;
        /// <summary>
        /// 打印份数
        /// </summary>
        public int Copy { get; set; } = 1;
        /// <summary>
        /// 是否单张
        /// </summary>
        public bool OneByOne { get; set; } = true;
        /// <summary>
        /// 偏移量 水平
        /// </summary>
        public int OffsetH { get; set; } = 0;
        /// <summary>
        /// 偏移量 垂直
        /// </summary>
        public int OffsetV { get; set; } = 0;

        /// <summary>
        /// 最大点值（256灰度）
        /// </summary>
        public int MaxDotValue { get; set; } = 144;

        /// <summary>
        /// 当前机器ＤＰＩ 11.8[180]或23.6[360]
        /// </summary>
        public float DPI { get; set; } = 11.8f;

        /// <summary>
        /// 是否自动计算偏移量
        /// </summary>
        public bool IsAuto
        {
            get
            {
                // This property has no setter and always returns false, so no caller can switch
                // automatic offset calculation on through it. OffsetH and OffsetV, both 0 by
                // default, are the only offset values this class carries.
                return false;
            }
        }

    }


    /// <summary>
    /// 页布局
    /// </summary>
    public class SDKPrintPage
    {
        /// <summary>
        /// 打印宽度,单位 毫米
        /// </summary>
        public int Width { get; set; } = 20;
        /// <summary>
        /// 打印页旋转角度(90,180,270度)
        /// </summary>
        public int Rotate { get; set; }
        /// <summary>
        /// 打印份数
        /// </summary>
        public int Repeat { get; set; } = 1;

        /// <summary>
        /// 打印内容布局
        /// </summary>
        public List<SDKPrintPageDrawObject> DrawObjects { get; set; }
        /// <summary>
        /// Excel源
        /// </summary>
        public string ExcelFilePath { get; set; }
    }

    /// <summary>
    /// 打印内容布局
    /// </summary>
    public class SDKPrintPageDrawObject
    {
        /// <summary>
        /// Defaults to -1, which is never a valid zero-based index. This lets an object that was
        /// never assigned a column be told apart from one bound to the first column, index 0. Keep
        /// the default negative so that difference is not lost.
        /// </summary>
        public int ColumnIndex { get; set; } = -1;

        /// <summary>
        /// 是否反色打印
        /// </summary>
        public bool AntiColor { get; set; }
        /// <summary>
        /// 打印区起始X坐标
        /// </summary>
        public decimal X { get; set; }
        /// <summary>
        /// 打印区起始Y坐标
        /// </summary>
        public decimal Y { get; set; }
        /// <summary>
        /// 打印区宽度
        /// </summary>
        public decimal Width { get; set; }
        /// <summary>
        /// 打印区高度
        /// </summary>
        public decimal Height { get; set; }

        /// <summary>
        /// 打印内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 表示水平对齐，取值1左，2中，4右。 注： 2,4属性对withs群里的值有影响。
        /// 表示垂直对齐，取值8上，16下。 注： 取值16，可能会影响withs的值。
        /// 8||2表示水平垂直都是居中。
        /// </summary>
        public int Align { get; set; }
        /// <summary>
        /// 字体名字,如:Arial
        /// </summary>
        public string FontName { get; set; }
        /// <summary>
        ///EditText.TextStyle
        /// </summary>
        public int FontStyle { get; set; }
        /// <summary>
        /// 字体大小单位pix.
        /// </summary>
        public string FontSize { get; set; }
        /// <summary>
        /// 打印区宽度不够时,TAPE SDK会自动换行打印,无论bAutoReturn，
        /// 这个属性的唯一的，如果bAutoReturn false 只有在打印宽度外的文字会自动换行
        /// true，打印宽度外的部分也会根据设备来换行 mm页设备在页面内换行
        /// mini设备在打印区宽度范围内换行
        /// </summary>
        public bool AutoReturn { get; set; }
        /// <summary>
        /// 通知SDK 文本数据的格式 Excel中的日期，时间格式需要，日期需要写yyyy-MM-dd
        /// </summary>
        public string Format { get; set; }
    }


    /// <summary>
    /// 打印结果
    /// </summary>
    public class PrintResult
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get; set; }
        /// <summary>
        /// 打印描述信息
        /// </summary>
        public string PrintDes { get; set; }
        /// <summary>
        /// 打印状态
        /// </summary>
        public DeviceState State { get; set; }
        /// <summary>
        /// 设备打印完成页数
        /// </summary>
        public int DevPrintedPageCount { get; set; }

        /// <summary>
        /// 打印作业总数（需要打印的次数）
        /// </summary>
        public int PrintPageTotalCount { get; set; }
    }
}
