/*
 * Renders a chart into a bitmap in one pass at construction. The constructor sizes the plot from
 * fixed margins, then paints a black background with a white grid and dB labels, then draws the
 * data as green vertical strokes, one per pixel column. Both drawing steps read the margin and
 * plot-size fields, so those must be set before either runs. GetBitmap returns the finished image.
 */
using System;
using System.Drawing;

internal class ChartRenderer
{
    private Bitmap mBitmap;

    private int mBitmapLeftMargin;
    private int mBitmapRightMargin;
    private int mBitmapTopMargin;
    private int mBitmapBottomMargin;

    private int mPlotHeight;

    private int mPlotWidth;

    /// <summary>
    /// Never assigned here, so it stays 0; with the floor of -180 the vertical scale spans 180 dB.
    /// </summary>
    private double mVerticalHighLimit;

    private double mHorizontalLowLimit = 20;
    private double mHorizontalHighLimit = 20000;

    private double mVerticalLowLimit = -180;

    private static StringFormat stringFormat = new StringFormat {
        Alignment = StringAlignment.Far
    };

    /// <summary>
    /// The plot is the bitmap minus its margins, so 400x300 gives a 350x260 plot. The data is
    /// cloned because drawData converts it to dB in place, which leaves the caller's array
    /// untouched; a null array becomes two zeros, and those fall to the plot floor.
    /// </summary>
    public ChartRenderer(int width, int height, double[] dataDb, double maxRangeDb)
    {
        mBitmapLeftMargin = 40;
        mBitmapRightMargin = 10;
        mBitmapTopMargin = 30;
        mBitmapBottomMargin = 10;
        mPlotHeight = height - (mBitmapTopMargin + mBitmapBottomMargin);
        mPlotWidth = width - (mBitmapLeftMargin + mBitmapRightMargin);
        mBitmap = new Bitmap(width, height);
        fillBackGround(mBitmap);
        drawData(mBitmap, dataDb == null ? new double[2] : (double[])dataDb.Clone(), maxRangeDb);
    }

    public Bitmap GetBitmap()
    {
        return mBitmap;
    }
    private void fillBackGround(Bitmap bitmap)
    {
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.FillRectangle(Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
            graphics.DrawRectangle(Pens.White, this.mBitmapLeftMargin, this.mBitmapTopMargin, this.mPlotWidth, this.mPlotHeight);
            // A 180 dB range gives 18 bands of 10 dB, so the labels run 0, -10, and so on down to
            // -180.
            var dbVLines = (int)Math.Round((mVerticalHighLimit - mVerticalLowLimit) / 10);
            double dbDelta = ((mVerticalHighLimit - mVerticalLowLimit) / dbVLines);
            double vdiv = mPlotHeight / (double)dbVLines;
            double hdiv = mPlotWidth / 10.0;
            for (int dbLines = 0; dbLines < dbVLines; dbLines++)
            {
                graphics.DrawLine(Pens.White, this.mBitmapLeftMargin, (int)Math.Round(this.mBitmapTopMargin + (dbLines * vdiv)), bitmap.Width - this.mBitmapRightMargin, (int)Math.Round(this.mBitmapTopMargin + (dbLines * vdiv)));

                // Labels are right-aligned to end 3 pixels left of the plot and are raised 5
                // pixels to centre on their line.
                graphics.DrawString((-dbDelta * dbLines).ToString(), SystemFonts.DefaultFont, Brushes.White, mBitmapLeftMargin - 3, (int)Math.Round(this.mBitmapTopMargin + (dbLines * vdiv) - 5), stringFormat);
            }
            // The loop stops before the bottom line, which the border rectangle already draws, so
            // only its label is added here.
            graphics.DrawString((-dbDelta * dbVLines).ToString(), SystemFonts.DefaultFont, Brushes.White, mBitmapLeftMargin - 3, (int)Math.Round(this.mBitmapTopMargin + (dbVLines * vdiv) - 5), stringFormat);
            for (int l = 0; l < 10; l++)
            {
                graphics.DrawLine(Pens.White, (int)Math.Round(this.mBitmapLeftMargin + (l * hdiv)), this.mBitmapTopMargin, (int)Math.Round(this.mBitmapLeftMargin + (l * hdiv)), bitmap.Height - this.mBitmapBottomMargin);
            }
        }
    }
    private void drawData(Bitmap bitmap, double[] data, double dbAdjust)
    {
        int i;
        for (i = 0;i < data.Length;i++)
        {
            // Amplitudes become decibels and are then shifted by the caller's offset.
            data[i] = 20 * Math.Log10(data[i]);
            data[i] += dbAdjust;

        }
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            var pixelMin = 0;
            var pixelMax = 0;

            // For example, 700 samples over 350 columns gives 2, so sample i falls in column
            // round(i/2).
            var dataPerPixel = data.Length / (double)this.mPlotWidth;
            // Starting at -2 makes the first sample count as a new pixel; there is no column before
            // it to draw.
            var lastPlotPixel = -2;
            int currentPlotPixel = -1;

            // Decibels per pixel row, about 0.69 for 180 dB over 260 rows.
            double adjVal = (mVerticalHighLimit - mVerticalLowLimit) / mPlotHeight;

            for (i = 0;i < data.Length;i++)
            {
                currentPlotPixel = (int)Math.Round((i) / dataPerPixel);
                if (currentPlotPixel != lastPlotPixel) //Finished this pixel line, or first value in a new one
                {
                    // A finished column is drawn as one line from its lowest to its highest
                    // sample, and row 0 maps to the plot's bottom edge.
                    if (lastPlotPixel >= 0)
                        graphics.DrawLine(Pens.Green, lastPlotPixel + mBitmapLeftMargin, (mPlotHeight - pixelMin) + mBitmapTopMargin, lastPlotPixel + mBitmapLeftMargin, (mPlotHeight - pixelMax) + mBitmapTopMargin);
                    lastPlotPixel = currentPlotPixel;
                    pixelMin = int.MaxValue;
                    pixelMax = int.MinValue;
                }
                // Values below the plot, down to the negative infinity of a zero, lie on its floor.
                var current = (int)Math.Round((Math.Max(data[i], mVerticalLowLimit) - mVerticalLowLimit) / adjVal);
                if (current > pixelMax)
                    pixelMax = current;
                if (current < pixelMin)
                    pixelMin = current;
            }
        }
    }
}
