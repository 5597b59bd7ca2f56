// Stand-in for the identification server's image helper (the vendor's library is not
// available here): draws an additional code's digits on a small bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VALRELIO.Services.Identification.IO
{
    public static class ImageCreator
    {
        public static Bitmap CreateAddCodeImage(bool withNoise, string code)
        {
            Bitmap image = new Bitmap(16 * code.Length + 10, 30);
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold))
            {
                g.Clear(Color.White);
                if (withNoise)
                {
                    Random random = new Random();
                    for (int i = 0; i < 6; i++)
                    {
                        g.DrawLine(Pens.Silver, random.Next(image.Width), random.Next(image.Height), random.Next(image.Width), random.Next(image.Height));
                    }
                }
                g.DrawString(code, font, Brushes.DarkBlue, 4, 3);
            }
            return image;
        }

        public static string CreateAddCodeImageBase64(bool withNoise, string code)
        {
            using (Bitmap image = CreateAddCodeImage(withNoise, code))
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Gif);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
