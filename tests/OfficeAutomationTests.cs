/*
 * Exercises the Word and Excel instance pools through their singletons. Each test first calls
 * CleanUp(true) so the pool starts from a known state. GetObject must hand out a new instance
 * while the first one is still out, and hand back the same one after ReturnObject. A forced
 * CleanUp quits pooled instances, so their COM calls throw afterwards. The second test shows that
 * a Word instance with an open document survives CleanUp until ForceWordClose is set to 1.
 */
using System;
using System.Runtime.InteropServices;
using JalriNia.Helper.OfficeAutomation;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace JalriNia.Tests
{
    /// <summary>
    /// The Office pools as the service uses them, on the Office stand-in: Word warmed up at
    /// start, instances handed out, returned and reused, and closed at shutdown.
    /// </summary>
    [Collection("ConfigPath")]
    public class OfficeAutomationTests
    {
        [Fact]
        public void PoolsHandOutReuseAndCloseOfficeInstances()
        {
            SampleConfig.Use();
            // Runs the startup warm-up as the service does; the CleanUp(true) below then puts the
            // pool in a known state before instances are compared.
            OfficeHelper.PrepareWordAppOnStartup();

            WordPoolManager words = WordPoolManager.GetSingleInstance();
            words.CleanUp(true);
            Word.Application word = (Word.Application)words.GetObject();
            // While the first instance is still out, a second GetObject must give a different
            // instance.
            Assert.NotSame(word, words.GetObject());
            words.ReturnObject(word);
            Assert.Same(word, words.GetObject());
            words.ReturnObject(word);
            words.CleanUp(true);
            // The forced CleanUp has quit the returned instance, so reading Build on the released
            // COM object throws a COMException.
            Assert.Throws<COMException>(() => word.Build);
            Assert.NotSame(word, words.GetObject());

            ExcelPoolManager books = ExcelPoolManager.GetSingleInstance();
            books.CleanUp(true);
            Excel.Application excel = (Excel.Application)books.GetObject();
            books.ReturnObject(excel);
            Assert.Same(excel, books.GetObject());
            books.CleanUp(true);
            Assert.Throws<COMException>(() => excel.Build);
        }

        [Fact]
        public void CleanUpKeepsWordWithOpenDocumentsUnlessForced()
        {
            SampleConfig.Use();
            WordPoolManager words = WordPoolManager.GetSingleInstance();
            words.CleanUp(true);
            Word.Application word = (Word.Application)words.GetObject();
            object missing = Type.Missing;
            word.Documents.Add(ref missing, ref missing, ref missing, ref missing);
            words.CleanUp(true);
            // The open document keeps this instance alive through CleanUp(true), so Build still
            // answers.
            Assert.Equal("16.0", word.Build);

            // Passing a key and a value to SampleConfig.Use sets that config entry. With
            // ForceWordClose at 1, the next CleanUp quits Word despite its open document.
            SampleConfig.Use("ForceWordClose", "1");
            words.CleanUp(true);
            Assert.Throws<COMException>(() => word.Build);
        }
    }
}
