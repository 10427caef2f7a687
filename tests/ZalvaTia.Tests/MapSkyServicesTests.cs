/*
 * Checks the map services against real files in a fresh temporary folder: HttpServer serves files
 * from its work folder over HTTP, and FileManagement copies files into that folder. Each test
 * writes random bytes with WriteFile, drives the service, and then compares the bytes, the file
 * name the server was asked for, and the percentages reported through ReportProgressHandler. Those
 * percentages must never go down and must end at 100. The server tests stop the server in finally,
 * so the listener is released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Lorvatra;
using Xunit;
using ZalvaTia.MapSky.Services;

namespace ZalvaTia.Tests
{
    public class MapSkyServicesTests
    {
        private readonly string _folder = TestData.NewFolder();

        /// <summary>
        /// Seeding Random with the length makes each size give the same bytes on every run. The
        /// file goes to whichever folder is passed, either the work folder or a separate source
        /// folder.
        /// </summary>
        private string WriteFile(string folder, string name, int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void HttpServer_SendsWorkFolderFile_AndHandsBackTheHandlerThatGotTheProgress()
        {
            string path = WriteFile(_folder, "道路@城区.soly", 300000);
            List<int> progress = new List<int>();
            // Turns each report into a whole percentage: value 150000 of maxValue 300000 gives 50.
            // Because of integer division, only value == maxValue yields 100.
            ReportProgressHandler handler = (description, value, maxValue) => progress.Add(value * 100 / maxValue);
            string requested = null;
            ReportProgressHandler handedBack = null;
            ManualResetEventSlim sent = new ManualResetEventSlim();
            // BeforeDownloadData receives the requested file name and returns the handler to use
            // for progress. AfterDownloadData gets that handler back and sets the event, which the
            // test waits on because the callback may run after the client already has the
            // response.
            HttpServer server = new HttpServer(_folder)
            {
                BeforeDownloadData = fileName => { requested = fileName; return handler; },
                AfterDownloadData = h => { handedBack = h; sent.Set(); }
            };
            server.Start();
            try
            {
                // The name is percent-escaped so that the Chinese characters and the @ survive in
                // the URL. Proxy = null keeps the request on the local listener.
                byte[] downloaded = new WebClient { Proxy = null }.DownloadData(server.UriPrefix + Uri.EscapeDataString("道路@城区.soly"));

                // Waits up to five seconds for AfterDownloadData, which runs on the server's side
                // rather than on this thread.
                Assert.True(sent.Wait(5000));
                Assert.Equal(File.ReadAllBytes(path), downloaded);
                Assert.Equal("道路@城区.soly", requested);
                Assert.Same(handler, handedBack);
                // Comparing the list with a sorted copy of itself asserts that the percentages
                // never went down.
                Assert.Equal(progress.OrderBy(v => v), progress);
                Assert.Equal(100, progress.Last());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HttpServer_MissingFileGives404_WithoutStartingADownload()
        {
            bool started = false;
            HttpServer server = new HttpServer(_folder) { BeforeDownloadData = fileName => { started = true; return null; } };
            server.Start();
            try
            {
                // WebClient throws WebException for a non-success status, so the response is cast
                // to read the 404 from it.
                WebException error = Assert.Throws<WebException>(() => new WebClient { Proxy = null }.DownloadData(server.UriPrefix + "none.soly"));

                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
                // The flag is still false, which shows the missing file was answered before
                // BeforeDownloadData was called.
                Assert.False(started);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void FileManagement_AddFile_CopiesIntoWorkFolderWithProgressToTheEnd()
        {
            // The source is in its own folder, so the copy into the work folder keeps the same
            // file name.
            string source = WriteFile(TestData.NewFolder(), "水系@城区.soly", 2500000);
            List<int> progress = new List<int>();
            FileManagement files = new FileManagement(_folder);

            // The final null is the cancellation argument, so this copy cannot be cancelled.
            files.AddFile(source, (description, value, maxValue) => progress.Add(value * 100 / maxValue), null);

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(_folder, "水系@城区.soly")));
            Assert.Equal(progress.OrderBy(v => v), progress);
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FileManagement_CancelledCopyFile_LeavesNoPartialFile()
        {
            string source = WriteFile(TestData.NewFolder(), "水系@城区.soly", 3000000);
            string dest = Path.Combine(_folder, "水系@城区.soly");
            CancellationTokenSource cancellation = new CancellationTokenSource();

            // The handler cancels on the first progress report, so CopyFile must see the token
            // during the copy and throw OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() =>
                new FileManagement(_folder).CopyFile(source, dest, (description, value, maxValue) => cancellation.Cancel(), cancellation));

            // After the cancel, no file may be left at the destination, whether partial or
            // complete.
            Assert.False(File.Exists(dest));
        }
    }
}
