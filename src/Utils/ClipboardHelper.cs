/*
 * Clipboard image checks for the chat panel's paste. Screenshot tools and browsers put the
 * original PNG bytes, with their alpha channel, under the "PNG" format; those bytes are returned
 * unchanged, so no bitmap conversion touches them. Must be called on an STA thread.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ExcelAiAddin.Utils
{
    public static class ClipboardHelper
    {
        /// <summary>
        /// True when the clipboard holds a bitmap or raw PNG data; any clipboard error gives false.
        /// </summary>
        public static bool ClipboardHasImage()
        {
            try
            {
                return Clipboard.ContainsImage() || Clipboard.ContainsData("PNG");
            }
            catch (Exception ex)
            {
                LogManager.Error("[Clipboard] Image check failed", ex);
                return false;
            }
        }

        /// <summary>
        /// The raw "PNG" clipboard data, or null when there is none or it cannot be read.
        /// </summary>
        public static byte[] ReadClipboardPngBytes()
        {
            try
            {
                switch (Clipboard.GetData("PNG"))
                {
                    case MemoryStream ms: return ms.ToArray();
                    case byte[] bytes: return bytes;
                    default: return null;
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[Clipboard] Reading PNG data failed", ex);
                return null;
            }
        }
    }
}
