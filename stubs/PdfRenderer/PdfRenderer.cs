// Stand-in for Paroxe PDF Renderer (Paroxe.PdfRenderer, Paroxe.PDFRenderer): the document is read by the served package
// PdfPig (page count and page sizes in points); rendering a page gives a blank texture of the requested size, handed
// to the callback on the next frame.
using System;
using UnityEngine;
using UnityEngine.StandIn;
using UglyToad.PdfPig;

namespace Paroxe.PDFRenderer
{
    internal static class PdfPigPages
    {
        public static Vector2 Size(PdfDocument document, int pageIndex)
        {
            var page = document.GetPage(pageIndex + 1);
            return new Vector2((float)page.Width, (float)page.Height);
        }
    }
}

namespace Paroxe.PdfRenderer
{
    public class PDFDocument : IDisposable
    {
        PdfDocument _document;

        public PDFDocument(string filePath, string password)
        {
            _document = PdfDocument.Open(filePath, new ParsingOptions { Password = string.IsNullOrEmpty(password) ? null : password });
        }

        public PDFRenderer Renderer { get; } = new PDFRenderer();
        public int GetPageCount() => _document?.NumberOfPages ?? 0;
        public Vector2 GetPageSize(int pageIndex) => global::Paroxe.PDFRenderer.PdfPigPages.Size(_document, pageIndex);
        public int GetPageWidth(int pageIndex) => Mathf.RoundToInt(GetPageSize(pageIndex).x);
        public int GetPageHeight(int pageIndex) => Mathf.RoundToInt(GetPageSize(pageIndex).y);
        public PDFPage GetPage(int pageIndex) => new PDFPage(this, pageIndex);

        public void Dispose()
        {
            _document?.Dispose();
            _document = null;
        }
    }

    public class PDFPage
    {
        public PDFPage(PDFDocument document, int pageIndex) { Document = document; PageIndex = pageIndex; }
        public PDFDocument Document { get; }
        public int PageIndex { get; }
    }

    public class PDFRenderer
    {
        public void RenderPageToTextureAsyncMILAREX(PDFPage page, int width, int height, bool mipmaps, Action<Texture2D> onRendered)
        {
            Engine.Post(() => onRendered?.Invoke(new Texture2D(Math.Max(1, width), Math.Max(1, height), TextureFormat.RGBA32, mipmaps)));
        }
    }
}
