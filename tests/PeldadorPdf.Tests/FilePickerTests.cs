/*
 * These tests fix how FilePicker turns accept values into a set of lowercase extensions, and how
 * it builds a WinForms dialog filter from such a set. The expected strings are exact, so group
 * labels, group order and the closing "Tüm dosyalar" entry all count.
 */
using System.Collections.Generic;
using Xunit;

namespace Peldador.Pdf.Tests
{
    public class FilePickerTests
    {
        [Fact]
        public void NormalizeReadsTypesPatternsAndBareExtensions()
        {
            var set = FilePicker.Normalize(new[] { "image/*", "application/pdf", "*.UDF", ".zip", "txt", "text/plain", " ", null });
            Assert.Equal(new[] { "jpg", "jpeg", "png", "webp", "bmp", "gif", "tif", "tiff", "heic", "pdf", "udf", "zip", "txt" }, set);
        }

        [Fact]
        public void BuildFilterOffersMatchingGroupsThenOtherExtensions()
        {
            var filter = FilePicker.BuildFilter(new HashSet<string> { "pdf", "zip", "csv" });
            // In the first entry the extensions follow group order (pdf, then csv from the Excel
            // group, then zip), not the order they were given in.
            Assert.Equal("Tüm desteklenen dosyalar|*.pdf;*.csv;*.zip"
                + "|PDF belgeleri (*.pdf)|*.pdf|Excel tabloları (*.csv)|*.csv|ZIP dosyaları (*.zip)|*.zip"
                + "|Tüm dosyalar (*.*)|*.*", filter);
        }

        [Fact]
        public void BuildFilterOfTheEmptySetOffersEveryGroup()
        {
            // An empty set puts no restriction on types, so every group is offered.
            var filter = FilePicker.BuildFilter(new HashSet<string>());
            Assert.StartsWith("Tüm desteklenen dosyalar|*.pdf;*.jpg;", filter);
            Assert.Contains("|Word belgeleri (*.doc, *.docx, *.odt, *.rtf)|*.doc;*.docx;*.odt;*.rtf|", filter);
            Assert.EndsWith("|Metin dosyaları (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*", filter);
        }
    }
}
