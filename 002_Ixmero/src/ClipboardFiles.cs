/*
 * Pulls media from the Windows clipboard through Win32 calls and returns file paths. Take first
 * checks for any supported format without opening the clipboard, then opens it and prefers a
 * copied file list. Failing that, it reads registered PNG data, or DIBV5/DIB data that DibToPng
 * converts to PNG; the image is written to disk by Save and its path returned. HasMedia runs the
 * same format check alone, and Bytes copies a global memory block for the readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Ixmero
{
    // Готовые файлы и буфер — присылают так же, как картинку.
    // 1) файлы, скопированные в Explorer (CF_HDROP): их можно копировать/вставлять;
    // 2) снимок «Вырезать область», «Печать экрана»: это КАРТИНКА, которую не отдаёт
    //    ни Unity, ни Windows Forms, только Win32.
    // PNG-копия сохраняется в Pictures: дальше её же читает обычный файловый путь.
    public static class ClipboardFiles
    {
        /// <summary>
        /// Standard Win32 clipboard format ids for a device-independent bitmap, a dropped file list
        /// and a version-5 bitmap.
        /// </summary>
        const uint CfDib = 8, CfHdrop = 15, CfDibV5 = 17;

        [DllImport("user32.dll")] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop, uint i, System.Text.StringBuilder s, uint n);

        // ЛЁГКАЯ ПРОВЕРКА БЕЗ ЗАХВАТА БУФЕРА.
        public static bool HasMedia()
        {
            // RegisterClipboardFormat returns the same id for the same name, so looking up "PNG"
            // on each call is harmless.
            uint fmt = RegisterClipboardFormat("PNG");
            return IsClipboardFormatAvailable(CfHdrop) || IsClipboardFormatAvailable(fmt)
                || IsClipboardFormatAvailable(CfDibV5) || IsClipboardFormatAvailable(CfDib);
        }

        // Вернёт пути файлов; пусто, если буфер не содержит медиа.
        public static List<string> Take()
        {
            var files = new List<string>();
            uint fmt = RegisterClipboardFormat("PNG");
            if (!(IsClipboardFormatAvailable(CfHdrop) || IsClipboardFormatAvailable(fmt)
                || IsClipboardFormatAvailable(CfDibV5) || IsClipboardFormatAvailable(CfDib))) return files;
            // This return comes before the try block, so CloseClipboard in the finally block only
            // runs when the clipboard was actually opened.
            if (!OpenClipboard(IntPtr.Zero)) return files;   // занят другим приложением
            try
            {
                IntPtr drop = GetClipboardData(CfHdrop);
                if (drop != IntPtr.Zero)
                {
                    // An index of 0xFFFFFFFF makes DragQueryFile return the number of files
                    // instead of copying a name.
                    uint n = DragQueryFile(drop, 0xFFFFFFFFu, null, 0);
                    for (uint i = 0; i < n; i++)
                    {
                        var sb = new System.Text.StringBuilder(1024);
                        DragQueryFile(drop, i, sb, (uint)sb.Capacity);
                        if (sb.Length > 0) files.Add(sb.ToString());
                    }
                    // A non-empty file list wins; image formats are only read when no file paths
                    // were obtained.
                    if (files.Count > 0) return files;       // файлы есть — картинку не ищем
                }
                byte[] png = Bytes(GetClipboardData(fmt));                      // готовый PNG
                if (png == null)                                                // иначе DIBV5 или обычный DIB
                {
                    // The version-5 bitmap is tried before the plain one.
                    byte[] dib = Bytes(GetClipboardData(CfDibV5)) ?? Bytes(GetClipboardData(CfDib));
                    png = dib == null ? null : DibToPng(dib);
                }
                if (png != null) files.Add(Save(png));
            }
            catch (Exception e) { Debug.LogWarning("[ClipboardFiles] буфер не прочитался: " + e.Message); }
            finally { CloseClipboard(); }
            return files;
        }

        static byte[] Bytes(IntPtr h)
        {
            if (h == IntPtr.Zero) return null;
            IntPtr ptr = GlobalLock(h);
            if (ptr == IntPtr.Zero) return null;
            try
            {
                // GlobalSize gives the size of the whole block, and that many bytes are copied; a
                // zero size yields null.
                int size = (int)GlobalSize(h).ToUInt64();
                if (size <= 0) return null;
                var data = new byte[size];
                Marshal.Copy(ptr, data, 0, size);
                return data;
            }
            finally { GlobalUnlock(h); }
        }

        static byte[] DibToPng(byte[] d)
        {
            // Fields are read at fixed header offsets: header size at 0, width at 4, height at 8,
            // bit count at 14, compression at 16 and colours used at 32.
            int hdr = BitConverter.ToInt32(d, 0);
            int w = BitConverter.ToInt32(d, 4);
            int h = BitConverter.ToInt32(d, 8);       // отрицательная — строки сверху вниз
            int bits = BitConverter.ToInt16(d, 14);
            uint compression = BitConverter.ToUInt32(d, 16);
            uint used = BitConverter.ToUInt32(d, 32);
            // Only uncompressed-style 24- and 32-bit images with positive width and non-zero
            // height are converted; anything else returns null.
            if (w <= 0 || h == 0 || (bits != 32 && bits != 24)) return null;
            bool topDown = h < 0; h = Math.Abs(h);
            // Rows are padded to 4-byte multiples: width 3 at 24 bits gives (72+31)/32 = 3 words,
            // or 12 bytes per row.
            int stride = ((w * bits + 31) / 32) * 4;
            // Pixel data follows the header, three 4-byte colour masks when compression is 3 with
            // a 40-byte header, and the palette: for example 40 + 12 + 0 = 52.
            int pix = hdr + (compression == 3 && hdr == 40 ? 12 : 0) + (int)used * 4;   // пиксели — после масок и палитры
            if (pix + stride * h > d.Length) return null;
            int bpp = bits / 8;
            bool alpha = false;
            if (bits == 32)       // альфа учитывается, только если хоть один её байт
                for (int i = pix + 3; i < pix + stride * h && !alpha; i += 4) alpha = d[i] != 0;  // ненулевой
            var pixels = new Color32[w * h];
            for (int yy = 0; yy < h; yy++)    // Texture2D хранит строки снизу вверх, как DIB по умолчанию
            {
                // Output row 0 is the bottom row; bottom-up sources map straight across, and
                // top-down ones are read from the last row backwards.
                int src = pix + (topDown ? h - 1 - yy : yy) * stride;
                for (int x = 0; x < w; x++, src += bpp)
                    pixels[yy * w + x] = new Color32(d[src + 2], d[src + 1], d[src], alpha ? d[src + 3] : (byte)255);     // BGR(A) — RGBA
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try   { tex.SetPixels32(pixels); tex.Apply(); return tex.EncodeToPNG(); }            // в комплекте Unity — без сторонних кодировщиков
            finally { UnityEngine.Object.Destroy(tex); }
        }
        static string Save(byte[] png)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(dir)) dir = Application.persistentDataPath;
            // The name only has one-second resolution, so two saves within the same second share
            // the same name.
            string name = "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
            try
            {
                string app = Path.Combine(dir, "Ixmero");
                Directory.CreateDirectory(app);
                string path = Path.Combine(app, name); File.WriteAllBytes(path, png); return path;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ClipboardFiles] Изображения закрыты: " + e.Message);
                // If the pictures folder cannot be written, the same name is saved under an
                // Ixmero/Pictures folder in the user profile; an error there propagates to Take's
                // catch.
                string fb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                         "Ixmero", "Pictures");
                Directory.CreateDirectory(fb);
                string path = Path.Combine(fb, name); File.WriteAllBytes(path, png); return path;
            }
        }
    }
}
