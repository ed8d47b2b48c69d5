/*
 * Reads an XML manifest and uploads the files and folders it lists to one Azure blob container. It
 * then deletes month-prefixed copies dated one year back and downloads the listed blob directories
 * to local folders. Main settles the manifest path, then BasicStorageBlockBlobOperationsAsync
 * creates the container and stores it in the static field that the upload, delete and download
 * helpers use, so it must run first. UploadList rows carry File and Type, and DownloadList rows
 * carry azureDirectory, localDirectory and overWriteFile. Month-type names come from static month
 * and day strings, which the delete step rewrites, so deleting must follow uploading.
 */
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace UploadBlobSample
{
    public class Program
    {
        /// <summary>
        /// Defaults to manifest.xml beside the executable, and Main replaces it with the first
        /// argument when one is given.
        /// </summary>
        private static string m_manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.xml");  
        /// <summary>
        /// Taken from the UTC clock when the class is first used, and DeleteFilesForMonth later
        /// shifts both back one year, so a month-type upload after that step would get the older
        /// prefix.
        /// </summary>
        private static string m_month = DateTime.UtcNow.ToString("yyyy-MM");
        private static string m_day = DateTime.UtcNow.ToString("dd");
        /// <summary>
        /// Assigned in BasicStorageBlockBlobOperationsAsync, and every blob helper reads it, so
        /// none of them can run before that assignment.
        /// </summary>
        private static CloudBlobContainer container;


        static void Main(string[] args)
        {
            if (args.Length != 0)
                m_manifest = args[0];
            // If the path is not found from the working directory, it is tried again under the
            // executable's directory, and a manifest missing from both ends the program before any
            // storage access.
            if (!File.Exists(m_manifest))
            {
                m_manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_manifest);
                if (!File.Exists(m_manifest))
                {
                    Console.WriteLine("manifest 路径不存在");
                    return;
                }
            }
            Console.WriteLine("Azure Storage Blob Sample\n ");
            Console.WriteLine("Block Blob Sample");
            // Wait blocks the synchronous entry point until the whole run finishes, and any
            // failure inside surfaces wrapped in an AggregateException.
            BasicStorageBlockBlobOperationsAsync().Wait();
        }

        private static async Task BasicStorageBlockBlobOperationsAsync()
        {
            // An absent or empty container setting stops the run before any connection is
            // attempted.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["container"]))
                throw new ConfigurationErrorsException();
            string containerConfig = ConfigurationManager.AppSettings["container"];

            // Parse the connection string and return a reference to the storage account.
            CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(CloudConfigurationManager.GetSetting("StorageConnectionString"));

            // Create the blob client object.
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            Console.WriteLine("1. Creating Container");
            container = blobClient.GetContainerReference(containerConfig);
            try
            {
                await container.CreateIfNotExistsAsync();
            }
            catch (StorageException e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("If you are running with the default configuration please make sure you have started the storage emulator. Press the\u00A0Windows\u00A0key and type Azure Storage to select and run it from the list of applications - then restart the sample.");
                // The pause keeps the message on screen, and the rethrow still ends the run.
                Console.ReadLine();
                throw;
            }

            //List all uploadlist file into container

            Console.WriteLine("2. Uploading BlockBlob");

            // GetUploadList is called again for the delete step, so the manifest is parsed a
            // second time there.
            DataTable dtUploadList = GetUploadList();
            UploadFiles(dtUploadList);

            Console.WriteLine("3. Delete long time ago file");
            // Must follow UploadFiles because it changes the month and day fields that month-type
            // naming reads.
            DeleteFilesForMonth(GetUploadList());


            Console.WriteLine("4. Download azure Directory");
            DataTable dtDownloadList = GetDownloadList();
            DownloadDirectory(dtDownloadList);
        }

        /// <summary>
        /// Each row's File value is tested first as a file, then as a directory, and rows naming
        /// neither are skipped silently. Any Type other than the text Same, including Month or an
        /// empty value, takes the month-prefixed path.
        /// </summary>
        private static void UploadFiles(DataTable dtUploadList)
        {
            string orignFile = "";
            string fileName = "";
            foreach (DataRow dr in dtUploadList.Rows)
            {
                fileName = dr["File"].ToString();
                if (File.Exists(fileName))
                {
                    if (dr["Type"].ToString() == UploadBlob.Common.UploadFileType.Same.ToString())
                    {
                        // Same-type files use the local path as given for the blob name.
                        UploadFile(fileName);
                    }
                    else
                    {
                        orignFile = fileName;
                        // Only the file name is kept, so C:\logs\app.txt on day 07 becomes
                        // yyyy-MM\07_app.txt.
                        fileName = m_month + "\\" + m_day + "_" + Path.GetFileName(fileName);
                        UploadFileForMonth(orignFile, fileName);
                    }
                }
                else if (Directory.Exists(fileName))
                {
                    DirectoryInfo di = new DirectoryInfo(fileName);
                    if (dr["Type"].ToString() == UploadBlob.Common.UploadFileType.Same.ToString())
                    {
                        // true keeps each file's full local path as its blob name, and false puts
                        // the month and day prefix before it.
                        UploadDirectory(di, true);
                    }
                    else
                    {
                        UploadDirectory(di, false);
                    }
                }
            }
        }

        private static void DeleteFilesForMonth(DataTable dtUploadList)
        {
            string fileName = "";
            // Both fields become one year before the current UTC time, so a file row removes only
            // the blob named for exactly that month and day.
            m_month = DateTime.UtcNow.AddYears(-1).ToString("yyyy-MM");
            m_day = DateTime.UtcNow.AddYears(-1).ToString("dd");
            foreach (DataRow dr in dtUploadList.Rows)
            {
                fileName = dr["File"].ToString();
                if (File.Exists(fileName))
                {
                    if (dr["Type"].ToString() == UploadBlob.Common.UploadFileType.Month.ToString())
                    {
                        // Rebuilds the name UploadFiles gives a month-type file, but with the
                        // year-old month and day.
                        fileName = m_month + "\\" + m_day + "_" + Path.GetFileName(fileName);
                        CloudBlockBlob blob = container.GetBlockBlobReference(fileName);
                        blob.DeleteIfExists();
                    }
                }
                else if (Directory.Exists(fileName))
                {
                    if (dr["Type"].ToString() == UploadBlob.Common.UploadFileType.Month.ToString())
                    {
                        string root = Path.GetPathRoot(Path.GetFullPath(fileName));
                        // The prefix is the year-old month, a slash, the day, an underscore and
                        // the first two characters of the path root, so a folder on drive C: gives
                        // yyyy-MM/dd_C:. The flat listing then deletes every blob under that
                        // prefix.
                        fileName = m_month + "/" + m_day + "_" + root.Substring(0, Math.Min(2, root.Length));
                        foreach (CloudBlob blob in container.ListBlobs(fileName, true))
                            blob.DeleteIfExists();
                    }

                }
            }
        }

        private static void UploadFile(string fileName)
        {
            // The local path, exactly as passed in, becomes the blob name.
            CloudBlockBlob blob = container.GetBlockBlobReference(fileName);
            
            //读取本地文件并上传至 blob
            blob.UploadFromFile(fileName);
        }

        private static void UploadFileForMonth(string orignFile, string fileName)
        {
            CloudBlockBlob blob = container.GetBlockBlobReference(fileName);

            // The stream is disposed once the upload returns, releasing the local file.
            using (var fileStream = File.OpenRead(orignFile))
            {
                blob.UploadFromStream(fileStream);
            }
        }

        private static void UploadDirectory(DirectoryInfo di, bool isSame)
        {
            string orignFile = "";
            string fileName = "";
            // Files at this level are uploaded before recursing into each subdirectory, so the
            // tree is walked depth first.
            foreach (FileInfo fi in di.GetFiles()) //获取文件
            {
                if (isSame)
                    UploadFile(fi.FullName);
                else
                {
                    orignFile = fi.FullName;
                    // Unlike single-file rows, the whole local path follows the day prefix, so
                    // C:\data\a.txt becomes yyyy-MM\dd_C:\data\a.txt, with the drive root right
                    // after the underscore.
                    fileName = m_month + "\\" + m_day + "_" + orignFile;
                    UploadFileForMonth(orignFile, fileName);
                }
            }

            //  读取目录
            if (di.GetDirectories().Length != 0)
            {
                foreach (DirectoryInfo diNext in di.GetDirectories())
                {
                    UploadDirectory(diNext, isSame);
                }
            }
        }

        private static void DownloadDirectory(DataTable dtDownloadList)
        {
            foreach (DataRow dr in dtDownloadList.Rows)
            {
                // Each row supplies the blob directory, the local target and an overwrite flag,
                // all as text.
                DownloadBlob(dr["azureDirectory"].ToString(), dr["localDirectory"].ToString(), dr["overWriteFile"].ToString());

            }
        }

        private static void DownloadBlob(string azureDirectory, string localDirectory, string overWriteFile)
        {
            CloudBlobDirectory dir = container.GetDirectoryReference(azureDirectory);
            // An empty localDirectory means the working directory. The trailing separator keeps
            // the StartsWith check below from matching a sibling folder that shares a name prefix,
            // so C:\out cannot match C:\output\x.
            string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(localDirectory) ? "." : localDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;
            // The non-flat listing returns only items directly under the directory. Nested virtual
            // directories come back as directory items and fail the type check, so subfolders are
            // not downloaded.
            foreach (IListBlobItem item in dir.ListBlobs(false))
            {
                if (item.GetType() == typeof(CloudBlockBlob))
                {
                    CloudBlockBlob blob = (CloudBlockBlob)item;
                    // Blob names include their directory prefix, so the file lands at
                    // localDirectory plus the full blob path.
                    string destinationFile = Path.GetFullPath(Path.Combine(localDirectory, blob.Name));
                    // A blob whose resolved path falls outside the base directory, such as one
                    // whose name has .. segments, is skipped.
                    if (!destinationFile.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Only the text true, in any letter case, allows replacing an existing file,
                    // and missing files are downloaded either way.
                    if (overWriteFile.ToLower() != "true" && File.Exists(destinationFile))
                    {
                    }
                    else
                    {
                        string destinationDirectory = Directory.GetParent(destinationFile).ToString();
                        if (!Directory.Exists(destinationDirectory))
                        {
                            Directory.CreateDirectory(destinationDirectory);
                        }
                        // File.Create empties any existing file before the blob content is written
                        // into it.
                        using (var fileStream = File.Create(destinationFile))
                        {
                            blob.DownloadToStream(fileStream);
                        }
                    }
                }
            }
        }

        private static DataTable GetUploadList()
        {
            // ReadXml swallows read errors, so a missing table makes this return null.
            DataSet ds = ReadXml(m_manifest);
            return ds.Tables["UploadList"];
        }

        private static DataTable GetDownloadList()
        {
            DataSet ds = ReadXml(m_manifest);
            return ds.Tables["DownloadList"];
        }

        /// <summary>
        /// A standalone page blob walkthrough with its own local container rather than the shared
        /// field. It creates a 1024-byte page blob, writes 512 random bytes and lists the container
        /// page by page. It then reads the bytes back and deletes the blob.
        /// </summary>
        private static async Task BasicStoragePageBlobOperationsAsync()
        {
            // Parse the connection string and return a reference to the storage account.
            CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(CloudConfigurationManager.GetSetting("StorageConnectionString"));

            // Create the blob client object.
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

            // Create a container for organizing blobs within the storage account.
            Console.WriteLine("1. Creating Container");
            CloudBlobContainer container = blobClient.GetContainerReference("democontainerpageblob");

            await container.CreateIfNotExistsAsync();
            
            // Create a page blob in the newly created container.
            Console.WriteLine("2. Creating Page Blob");
            CloudPageBlob pageBlob = container.GetPageBlobReference("samplepageblob");
            // Page blob sizes must be multiples of 512 bytes, and the 512-byte write below fills
            // the first page.
            await pageBlob.CreateAsync(1024);
            
            Console.WriteLine("2. Write to a Page Blob");
            byte[] samplePagedata = new byte[512];
            Random random = new Random();
            random.NextBytes(samplePagedata);
            await pageBlob.UploadFromByteArrayAsync(samplePagedata, 0, samplePagedata.Length);
            
            //List all the blobs in the container - List is hierarchical
            Console.WriteLine("3. List Blobs in Container");
            BlobContinuationToken token = null;
            // Keeps requesting listing segments until the service returns no continuation token.
            do
            {
                BlobResultSegment resultSegment = await container.ListBlobsSegmentedAsync(token);
                token = resultSegment.ContinuationToken;
                foreach (IListBlobItem blob in resultSegment.Results)
                {
                    Console.WriteLine("{0} (type: {1}", blob.Uri, blob.GetType());
                }
            } while (token != null);
            
            //Get a reference and download to the file to local disk
            int bytesRead = await pageBlob.DownloadRangeToByteArrayAsync(samplePagedata, 0, 0, samplePagedata.Length);

            //Delete the blob
            Console.WriteLine("5. Delete page Blob");
            await pageBlob.DeleteAsync();
        }

        private static CloudStorageAccount CreateStorageAccountFromConnectionString(string storageConnectionString)
        {
            CloudStorageAccount storageAccount;
            // Both parse failure kinds print the same hint and wait for Enter before rethrowing,
            // so the caller still receives the original exception.
            try
            {
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
            }
            catch (FormatException)
            {
                Console.WriteLine("Invalid storage account information provided. Please confirm the AccountName and AccountKey are valid in the app.config file - then restart the sample.");
                Console.ReadLine();
                throw;
            }
            catch (ArgumentException)
            {
                Console.WriteLine("Invalid storage account information provided. Please confirm the AccountName and AccountKey are valid in the app.config file - then restart the sample.");
                Console.ReadLine();
                throw;
            }

            return storageAccount;
        }

        /// <summary>
        /// Any error while reading is printed, and the DataSet is returned as far as it was filled,
        /// so callers may get null tables instead of an exception.
        /// </summary>
        public static DataSet ReadXml(string path)
        {
            DataSet dataset = new DataSet();
            try
            {
                XmlTextReader reader = new XmlTextReader(path);
                // Clearing the resolver stops the reader from fetching external entities or DTDs
                // that the manifest references.
                reader.XmlResolver = null;
                dataset.ReadXml(reader);
                reader.Close();
                return dataset;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return dataset;
            }
        }
    }
}
