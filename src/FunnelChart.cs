/*
 * Paints a horizontal bar chart from the label/count pairs in Data, one row per entry, each bar's
 * length proportional to its count over the largest count. Callers fill the public Data list, and
 * nothing here repaints when it changes, so they must call Invalidate afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PriteTor
{
    // 入组/筛选漏斗图——纯 GDI+ 手绘，无图表库依赖。自顶向下逐层收窄。
    public class FunnelChart : Panel
    {
        /// <summary>
        /// List order sets the top-to-bottom row order; counts are not checked, so narrowing
        /// depends on the caller's data.
        /// </summary>
        public List<KeyValuePair<string, long>> Data = new List<KeyValuePair<string, long>>();

        public FunnelChart()
        {
            DoubleBuffered = true;
            // Bars scale to Width, so a resize repaints the whole chart.
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Font titleFont = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            Font f = new Font("Microsoft YaHei UI", 9f);
            g.DrawString("入组漏斗（筛选 → 完成）", titleFont, Brushes.Black, 12f, 10f);
            if (Data.Count == 0)
            {
                g.DrawString("暂无数据", f, Brushes.Gray, 12f, 40f);
                titleFont.Dispose(); f.Dispose();
                return;
            }
            // Starting at 1 keeps the division nonzero; if every count is zero or negative, each
            // bar gets the 2-pixel minimum.
            long max = 1;
            foreach (KeyValuePair<string, long> kv in Data)
            {
                if (kv.Value > max) max = kv.Value;
            }
            int labelW = 130, barH = 26, gap = 10, top = 44;
            Color[] colors = {
                Color.FromArgb(31, 78, 121),
                Color.FromArgb(46, 116, 181),
                Color.FromArgb(68, 152, 214),
                Color.FromArgb(112, 173, 71),
                Color.FromArgb(0, 112, 96)
            };
            for (int i = 0; i < Data.Count; i++)
            {
                KeyValuePair<string, long> kv = Data[i];
                // Rows step by 36 pixels, so the third row (i=2) starts at y=116.
                int y = top + i * (barH + gap);
                g.DrawString(kv.Key, f, Brushes.Black, 12f, y + 5);
                // Bar space excludes the 130-pixel label column and 90 pixels for the count text;
                // Width 620, value 50, max 200 gives 100 pixels.
                int w = (int)((Width - labelW - 90) * ((double)kv.Value / max));
                if (w < 2) w = 2;
                // Colours cycle, so a sixth entry reuses the first colour.
                using (SolidBrush sb = new SolidBrush(colors[i % colors.Length]))
                {
                    g.FillRectangle(sb, labelW, y, w, barH);
                }
                g.DrawString(kv.Value + " 例", f, Brushes.Black, labelW + w + 8, y + 5);
            }
            // The footnote sits 8 pixels below where another row would start.
            g.DrawString("口径：筛选=已登记受试者；完成=已完成全部访视并结题。漏斗逐层收窄，任何一层异常都要回头看流程。",
                f, Brushes.Gray, 12f, top + Data.Count * (barH + gap) + 8);
            titleFont.Dispose(); f.Dispose();
        }
    }
}
