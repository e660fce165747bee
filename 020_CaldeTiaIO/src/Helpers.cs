/*
 * Static file-system helpers for starting processes, probing writable folders and drives,
 * cooperative folder locking, copying and cleaning folders, and small file writes. Locking centres
 * on one lock file inside the locked folder whose text names the holder: LockFolder writes it,
 * UnLockFolder deletes it, FolderIsLocked checks it and can delete it once it is older than a
 * given age, and the WaitFor methods poll these checks with randomized sleeps. Many helpers catch
 * exceptions and return a bool or do nothing, while others let file-system exceptions reach the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using System.Security.Principal;

namespace CaldeTia.IO
{
	public class Helpers
	{
		public static void ShellExecute(string URL)
		{
			System.Diagnostics.Process.Start(URL);
		}

		public static void StartProcess(string basefolder, string processname, string arguments)
		{
			StartProcess(basefolder, processname, arguments, false);
		}

		public static void StartProcess(string basefolder, string processname, string arguments, bool wait)
		{
			// Appends ".exe" to the name, e.g. basefolder "C:\tools" and "run" give
			// "C:\tools\run.exe".
			StartProcess(Path.Combine(basefolder, processname + ".exe"), arguments, wait);
		}

		/// <summary>
		/// Starts through the shell with the working directory set to the executable's folder; with
		/// wait true the call blocks until the process exits.
		/// </summary>
		public static void StartProcess(string exename, string arguments, bool wait)
		{
			Process P = new Process();
			P.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			P.StartInfo.RedirectStandardOutput = false;
			P.StartInfo.FileName = exename;
			P.StartInfo.Arguments = arguments;
			P.StartInfo.WorkingDirectory = Path.GetDirectoryName(exename);
			P.StartInfo.UseShellExecute = true;
			P.StartInfo.CreateNoWindow = true;
			P.Start();
			if (wait)
				P.WaitForExit();
		}

		/// <summary>
		/// Searches depth-first and stops at the first folder holding a file that matches the
		/// pattern; a missing base folder gives false.
		/// </summary>
		public static Boolean FileExistRecursive(String basefolder, String pattern)
		{
			if (!Directory.Exists(basefolder))
				return false;

			if (Directory.GetFiles(basefolder, pattern).Length > 0)
				return true;

			foreach (var item in Directory.GetDirectories(basefolder))
			{
				var result = FileExistRecursive(item, pattern);
				if (result)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Picks the fixed drive with the most free space among those where a test file can be
		/// written and deleted; First throws InvalidOperationException when no drive qualifies.
		/// </summary>
		public static string GetBestDriveFolder()
		{
			var drive = DriveInfo
				.GetDrives()
				.Where(drive2 => drive2.DriveType == DriveType.Fixed)
				.Where(drive2 => CanWriteToFolder(drive2.RootDirectory.Name))
				.OrderByDescending(drive2 => drive2.AvailableFreeSpace)
				.First();
			return drive.RootDirectory.Name;
		}

		/// <summary>
		/// Matches case-insensitively anywhere in the path, not only at the end, so "a.tmpx" is
		/// skipped as well.
		/// </summary>
		public static bool CanBeSkipped(string file)
		{
			if (file.ToLower().IndexOf("progress.log") != -1)
				return true;

			if (file.ToLower().IndexOf(".lock") != -1)
				return true;

			if (file.ToLower().IndexOf(".cid") != -1)
				return true;

			if (file.ToLower().IndexOf(".tmp") != -1)
				return true;

			if (file.ToLower().IndexOf(".capacity") != -1)
				return true;

			return false;
		}

		/// <summary>
		/// Replaces each listed character with a space without collapsing runs, e.g. "C:\a(b)"
		/// becomes "C  a b ".
		/// </summary>
		public static string GetSafeName(string path)
		{
			path = path.Replace("\\", " ");
			path = path.Replace("/", " ");
			path = path.Replace("|", " ");
			path = path.Replace(">", " ");
			path = path.Replace("<", " ");
			path = path.Replace(":", " ");
			path = path.Replace(")", " ");
			path = path.Replace("(", " ");
			path = path.Replace("#", " ");
			path = path.Replace("!", " ");
			path = path.Replace("?", " ");
			path = path.Replace("*", " ");
			path = path.Replace("+", " ");
			path = path.Replace("\"", " ");

			return path;
		}

		/// <summary>
		/// Any exception from writing or deleting the probe file is reported as not writable.
		/// </summary>
		public static bool CanWriteToFolder(string folder)
		{
			try
			{
				Touch(folder);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// A lock already held by the same source returns at once; otherwise waits until no lock
		/// file exists, with no age limit, and then writes one.
		/// </summary>
		public static void WaitForUnlockThenLock(string lockfolder, string source)
		{
			if (FolderIsLockedBySource(lockfolder, source))
				return;

			WaitForUnlock(lockfolder);
			LockFolder(lockfolder, source);
		}

		/// <summary>
		/// Lets a lock older than ageminutes be removed while waiting.
		/// </summary>
		public static void WaitForUnlockThenLock(string lockfolder, string source, int ageminutes)
		{
			WaitForUnlock(lockfolder, ageminutes);
			LockFolder(lockfolder, source);
		}

		/// <summary>
		/// Polls every 10 to 35 seconds until the folder sourcefolder\diffsfolder is gone, with no
		/// timeout.
		/// </summary>
		public static void WaitForDiffgramCleanup(string sourcefolder, string diffsfolder)
		{
			var random = new Random(Environment.TickCount);
			var cleanupfolder = Path.Combine(sourcefolder, diffsfolder);
			while (Directory.Exists(cleanupfolder))
				Thread.Sleep(random.Next(10000, 35000));
		}

		public static void WaitForUnlock(string lockfolder)
		{
			WaitForUnlock(lockfolder, -1);
		}

		/// <summary>
		/// Sleeps 0.5 to 3.5 seconds between checks; with ageminutes at or below zero it waits
		/// until the lock file is deleted by someone else.
		/// </summary>
		public static void WaitForUnlock(string lockfolder, int ageminutes)
		{
			var random = new Random(Environment.TickCount);
			while (FolderIsLocked(lockfolder, ageminutes))
				Thread.Sleep(random.Next(500, 3500));
		}

		/// <summary>
		/// Checks for "write.lock", a different file from the lock file the other lock helpers use.
		/// </summary>
		public static Boolean FolderIsLockedByIndexer(string lockfolder)
		{
			var lockfile = Path.Combine(lockfolder, "write.lock");
			return File.Exists(lockfile);
		}

		public static Boolean FolderIsLocked(string lockfolder)
		{
			return FolderIsLocked(lockfolder, -1);
		}

		/// <summary>
		/// Compares the whole lock file text with source exactly, so it must equal the text
		/// LockFolder wrote.
		/// </summary>
		public static Boolean FolderIsLockedBySource(string lockfolder, string source)
		{
			var lockfile = Path.Combine(lockfolder, "000__lock__000.lock");
			if (File.Exists(lockfile))
			{
				var existingsource = File.ReadAllText(lockfile);
				if (existingsource == source)
					return true;
			}

			return false;
		}

		public static string GetLockSource(string lockfolder)
		{
			var lockfile = Path.Combine(lockfolder, "000__lock__000.lock");
			if (File.Exists(lockfile))
				return File.ReadAllText(lockfile);

			return string.Empty;
		}

		/// <summary>
		/// With a positive age, a lock file older than that is deleted and reported as unlocked,
		/// e.g. ageminutes 30 and a lock created 45 minutes ago gives false; an error while reading
		/// its age also gives false.
		/// </summary>
		public static Boolean FolderIsLocked(string lockfolder, int ageminutes)
		{
			var lockfile = Path.Combine(lockfolder, "000__lock__000.lock");
			if (File.Exists(lockfile))
			{
				if (ageminutes <= 0)
					return true;

				try
				{
					var fileinfo = new FileInfo(lockfile);
					if (DateTime.Now.Subtract(fileinfo.CreationTime).TotalMinutes > ageminutes)
					{
						UnLockFolder(lockfolder);
						return false;
					}
					return true;
				}
				catch
				{
					return false;
				}
			}
			else
				return false;
		}

		/// <summary>
		/// Checking and then writing are separate steps, so two callers can both pass the check.
		/// Write failures are passed on to the caller, so it can tell whether the lock was taken.
		/// </summary>
		public static void LockFolder(string lockfolder, string source)
		{
			// Any existing lock file, whatever its age or holder, makes this return without
			// writing.
			if (FolderIsLocked(lockfolder))
				return;

			var lockfile = Path.Combine(lockfolder, "000__lock__000.lock");
			File.WriteAllText(lockfile, source);
		}

		/// <summary>
		/// Errors while deleting are ignored, so the lock file may still exist afterwards.
		/// </summary>
		public static void UnLockFolder(string lockfolder)
		{
			var lockfile = Path.Combine(lockfolder, "000__lock__000.lock");
			try
			{
				if (File.Exists(lockfile))
					File.Delete(lockfile);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Throws if the folder cannot be written, which CanWriteToFolder turns into false.
		/// </summary>
		public static void Touch(string touchfolder)
		{
			var touchfile = Path.Combine(touchfolder, "000__touchfile__000.tmp");
			File.WriteAllText(touchfile, "test");
			File.Delete(touchfile);
		}

		public static string LoadOrEmpty(string file)
		{
			if (!File.Exists(file))
				return string.Empty;

			return File.ReadAllText(file);
		}

		/// <summary>
		/// Sums file lengths in this folder and all subfolders; an unreadable folder throws.
		/// </summary>
		public static long GetFolderSize(string folder)
		{
			long size = 0;
			foreach (var item in Directory.GetDirectories(folder))
			{
				size += GetFolderSize(item);
			}
			foreach (var item in Directory.GetFiles(folder))
			{
				size += new FileInfo(item).Length;
			}
			return size;
		}

		public static void DropAndEnsureFolder(string folder)
		{
			DropFolder(folder);
			EnsureFolder(folder);
		}

		/// <summary>
		/// A null or empty path counts as success without creating anything.
		/// </summary>
		public static Boolean EnsureFolder(string folder)
		{
			if (string.IsNullOrEmpty(folder))
				return true;

			try
			{
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// A missing folder, or one that cannot be listed, is reported as empty.
		/// </summary>
		public static Boolean FolderIsEmpty(string folder)
		{
			try
			{
				if (!Directory.Exists(folder))
					return true;

				var filecount = Directory.GetFiles(folder).Length;
				filecount += Directory.GetDirectories(folder).Length;
				return filecount == 0;
			}
			catch
			{
				return true;
			}
		}

		public static Boolean DropFolder(string folder)
		{
			try
			{
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Opens or creates the file and overwrites bytes starting at pos; a pos past the end grows
		/// the file.
		/// </summary>
		public static void WriteBufferToPos(string file, long pos, byte[] data)
		{
			using (Stream sr = new FileStream(file, FileMode.OpenOrCreate))
			{
				sr.Seek(pos, SeekOrigin.Begin);
				sr.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Copies only the top-level files, overwriting existing ones; an error stops the copy
		/// partway and is swallowed.
		/// </summary>
		public static void TryCopyFolder(string sourcefolder, string destinationfolder)
		{
			try
			{
				if (!Directory.Exists(destinationfolder))
					Directory.CreateDirectory(destinationfolder);

				var files = Directory.GetFiles(sourcefolder);
				foreach (var file in files)
				{
					File.Copy(file, Path.Combine(destinationfolder, Path.GetFileName(file)), true);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sets the file length, growing or truncating an existing file.
		/// </summary>
		public static void Touch(string filename, long fullsize)
		{
			using (Stream sr = new FileStream(filename, FileMode.OpenOrCreate))
			{
				sr.SetLength(fullsize);
			}
		}

		/// <summary>
		/// Deletes the file after sizing it to 10 bytes, so a file already at that path is removed.
		/// </summary>
		public static bool TryTouch(string file)
		{
			try
			{
				Touch(file, 10);
				File.Delete(file);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static void DropFile(string filename)
		{
			try
			{
				File.Delete(filename);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Adds a leading dot when missing, e.g. "xml" becomes ".xml"; the returned name is the new
		/// temp file name plus that extension, and the empty temp file GetTempFileName creates
		/// stays on disk.
		/// </summary>
		public static string GetTempReference(string content, string extension)
		{
			if (!extension.StartsWith("."))
				extension = "." + extension;

			var destinationfilename = Path.GetTempFileName() + extension;
			File.WriteAllText(destinationfilename, content);
			return destinationfilename;
		}

		/// <summary>
		/// Reads two hex digits per byte, e.g. "0AFF" writes bytes 0x0A and 0xFF; an odd length
		/// throws when the last single digit is reached.
		/// </summary>
		public static void SaveBinaryString(string filename, string bintext)
		{
			using (var file = File.Create(filename, 2048, FileOptions.None))
			{
				for (int i = 0; i != bintext.Length; i += 2)
				{
					file.WriteByte(Convert.ToByte(bintext.Substring(i, 2), 16));
				}
			}
		}

		/// <summary>
		/// The extension argument is used as a search pattern such as "*.log"; errors are ignored.
		/// </summary>
		public static void DropFiles(string folder, string extension)
		{
			try
			{
				if (Directory.Exists(folder))
					foreach (string f in Directory.GetFiles(folder, extension))
						File.Delete(f);
			}
			catch { }
		}

		/// <summary>
		/// Subfolders are listed before copying; copying onto an existing file throws, and with
		/// move true source files are deleted but source folders remain.
		/// </summary>
		public static void MoveCopyFolder(string source, string destination, Boolean move)
		{
			DirectoryInfo dir = new DirectoryInfo(source);
			DirectoryInfo[] dirs = dir.GetDirectories();

			EnsureFolder(destination);

			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				var destfilename = Path.Combine(destination, file.Name);
				file.CopyTo(destfilename, false);
				if (move)
					file.Delete();
			}

			foreach (DirectoryInfo subdir in dirs)
			{
				var destfolder = Path.Combine(destination, subdir.Name);
				MoveCopyFolder(subdir.FullName, destfolder, move); 
			}
		}
	}
}
