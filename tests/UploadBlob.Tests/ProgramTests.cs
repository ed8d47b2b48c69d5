/*
 * These are end-to-end tests of the UploadBlob program against container "backup". Each test
 * writes a manifest of UploadList and DownloadList rows into its own temporary folder, runs the
 * built program there with mono, and then checks blobs or local files. One test calls
 * Program.ReadXml in-process. The container reference is static and shared by all tests; a test
 * may delete the container, so seeding re-creates it first.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using UploadBlobSample;
using Xunit;

namespace UploadBlob.Tests
{
    // Runs the built UploadBlob.exe with mono against the storage emulator (stubs/with-azurite) and container "backup" of App.config.
    public class ProgramTests : IDisposable
    {
        private static readonly CloudBlobContainer container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference("backup");
        /// <summary>
        /// Blob prefix used by Month uploads: year-month, a slash, then the day and an underscore,
        /// so copies from each day get their own name.
        /// </summary>
        private static readonly string today = DateTime.UtcNow.ToString("yyyy-MM'/'dd'_'");
        private static readonly string yearAgo = DateTime.UtcNow.AddYears(-1).ToString("yyyy-MM'/'dd'_'");
        /// <summary>
        /// One year and one day back. Tests expect this copy to survive, which shows that only the
        /// exact year-ago prefix is removed.
        /// </summary>
        private static readonly string otherDay = DateTime.UtcNow.AddYears(-1).AddDays(-1).ToString("yyyy-MM'/'dd'_'");
        /// <summary>
        /// Names a file that is never written, so the run has an upload list but uploads nothing.
        /// </summary>
        private static readonly string noUpload = Up("absent.txt", "Same");
        /// <summary>
        /// Downloads from a folder that is never seeded, with no overwrite, so the run has a
        /// download list but writes nothing.
        /// </summary>
        private static readonly string noDownload = Down("absent", "restore", "false");
        /// <summary>
        /// An instance field, and xUnit builds a new instance for each test, so each test gets a
        /// fresh folder. That folder is also the program's working directory.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Up(string file, string type)
        {
            return "<UploadList><File>" + file + "</File><Type>" + type + "</Type></UploadList>";
        }

        private static string Down(string azureDirectory, string localDirectory, string overWriteFile)
        {
            return "<DownloadList><azureDirectory>" + azureDirectory + "</azureDirectory><localDirectory>" + localDirectory
                + "</localDirectory><overWriteFile>" + overWriteFile + "</overWriteFile></DownloadList>";
        }

        private string Write(string path, string text = "local")
        {
            string fullPath = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, text);
            return fullPath;
        }

        /// <summary>
        /// Writes manifest.xml into the test folder, runs the exe with the given arguments and
        /// returns everything it printed. Relative manifest and local paths resolve against the
        /// test folder.
        /// </summary>
        private string Run(string rows, params string[] args)
        {
            Write("manifest.xml", "<manifest>" + rows + "</manifest>");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UploadBlob.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // UTF-8 locale and output decoding let assertions match the non-ASCII message printed
            // for a missing manifest.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process process = Process.Start(start))
            {
                // Closing stdin means any read of console input gets end-of-input instead of
                // blocking the run forever.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The blob's content is its own name, which lets download tests check which blob a local
        /// file came from. CreateIfNotExists is needed because MissingContainerIsCreated may have
        /// deleted the container.
        /// </summary>
        private static void Seed(string name)
        {
            container.CreateIfNotExists();
            container.GetBlockBlobReference(name).UploadText(name);
        }

        private static bool Exists(string name)
        {
            return container.GetBlockBlobReference(name).Exists();
        }

        [Fact]
        public void ReadXmlReadsBothListsAndIsEmptyOnBadXml()
        {
            DataSet manifest = Program.ReadXml(Write("m.xml", "<manifest>" + Up("a.txt", "Month") + Down("d", "l", "true") + "</manifest>"));
            Assert.Equal("Month", manifest.Tables["UploadList"].Rows[0]["Type"]);
            Assert.Equal("l", manifest.Tables["DownloadList"].Rows[0]["localDirectory"]);
            // Unparseable XML gives a DataSet with no tables rather than throwing.
            Assert.Empty(Program.ReadXml(Write("bad.xml", "<manifest><UploadList>")).Tables);
        }

        [Fact]
        public void MissingManifestIsReported()
        {
            Assert.Contains("manifest 路径不存在", Run("", "nothere.xml"));
        }

        [Fact]
        public void NoArgumentReadsManifestBesideExe()
        {
            // With no argument, the run still reaches the download step, so a manifest next to the
            // exe was found and read.
            Assert.Contains("4. Download azure Directory", Run(""));
        }

        [Fact]
        public void MissingContainerIsCreated()
        {
            container.DeleteIfExists();
            Run(noUpload + noDownload, "manifest.xml");
            Assert.True(container.Exists());
        }

        [Fact]
        public void SameUploadsFileByPathAndFolderByFullPaths()
        {
            Write("data/report.txt");
            string nested = Write("tree/sub/b.txt");
            Run(Up("data/report.txt", "Same") + Up("tree", "Same") + noDownload, "manifest.xml");
            Assert.True(Exists("data/report.txt"));
            // A file inside a Same folder is stored under its full local path, while a single file
            // keeps the path as written in the manifest.
            Assert.True(Exists(nested));
        }

        [Fact]
        public void MonthUploadsUnderTodayAndSkipsMissingRows()
        {
            Write("month.txt");
            string nested = Write("mtree/sub/b.txt");
            string output = Run(Up("month.txt", "Month") + Up("mtree", "Month") + Up("gone.txt", "Month") + noDownload, "manifest.xml");
            Assert.True(Exists(today + "month.txt"));
            Assert.True(Exists(today + nested));
            // The missing gone.txt row does not stop the run before the download step.
            Assert.Contains("4. Download azure Directory", output);
        }

        [Fact]
        public void MonthFileCopyOfAYearAgoIsDeleted()
        {
            Write("old.txt");
            Seed(yearAgo + "old.txt");
            Seed(otherDay + "old.txt");
            Seed("old.txt");
            Run(Up("old.txt", "Month") + noDownload, "manifest.xml");
            Assert.False(Exists(yearAgo + "old.txt"));
            Assert.True(Exists(otherDay + "old.txt"));
            Assert.True(Exists(today + "old.txt"));
            // The copy with no date prefix and the one from a day earlier are both kept.
            Assert.True(Exists("old.txt"));
        }

        [Fact]
        public void MonthFolderCopiesOfAYearAgoAreDeleted()
        {
            string nested = Write("oldtree/a.txt");
            Seed(yearAgo + nested);
            Seed(otherDay + nested);
            string output = Run(Up("oldtree", "Month") + noDownload, "manifest.xml");
            Assert.False(Exists(yearAgo + nested));
            Assert.True(Exists(otherDay + nested));
            Assert.True(Exists(today + nested));
            Assert.Contains("4. Download azure Directory", output);
        }

        [Fact]
        public void DownloadWritesBlobsDirectlyUnderFolderAndOverwrites()
        {
            Seed("dl/a.txt");
            Seed("dl/sub/b.txt");
            string local = Write("restore/dl/a.txt");
            Run(noUpload + Down("dl", "restore", "true"), "manifest.xml");
            // The local path is localDirectory, then azureDirectory, then the blob's file name.
            // The old "local" text is replaced by the blob content.
            Assert.Equal("dl/a.txt", File.ReadAllText(local));
            // Blobs in subfolders of the azure directory are not downloaded.
            Assert.False(File.Exists(Path.Combine(dir, "restore/dl/sub/b.txt")));
        }

        [Fact]
        public void DownloadKeepsExistingFileWithoutOverWrite()
        {
            Seed("keep/a.txt");
            string local = Write("restore/keep/a.txt");
            Run(noUpload + Down("keep", "restore", "false"), "manifest.xml");
            Assert.Equal("local", File.ReadAllText(local));
        }
    }
}
