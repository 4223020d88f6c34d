/*
 * Watches one file and raises Changed when it is edited, created, deleted or renamed, or when its
 * folder is renamed away or replaced. Start builds two FileSystemWatcher instances rooted at the
 * folder above the file's folder: one filtered to the file name, and one that sees every rename
 * below that root. Start, Stop and the change handler share _syncRoot, and Start can be called
 * again to rebuild both watchers.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
	public class CustomTitleFileWatcher
	{
		public event EventHandler Changed = delegate { };

		private FileSystemWatcher _directoryChangeWatcher;
		private FileSystemWatcher _renameChangeWatcher;

		private readonly object _syncRoot = new object();
		private readonly string _path;
		private readonly string _fileName;
		private readonly string _directory;
		private readonly string _directoryParent;

		public CustomTitleFileWatcher(string path)
		{
			_path = path;
			// For C:\A\Plugins\CustomTitle.txt these hold CustomTitle.txt, C:\A\Plugins and C:\A;
			// watching from C:\A keeps working when the Plugins folder itself is deleted or
			// renamed.
			_fileName = Path.GetFileName(path);
			_directory = Path.GetDirectoryName(path);
			_directoryParent = Path.GetDirectoryName(_directory);
		}

		public void Start()
		{
			lock (_syncRoot)
			{
				try
				{
					// Stop runs first so a repeated Start replaces the old watchers; the lock is
					// re-entrant, so Stop's own lock doesn't block here.
					Stop();
					_directoryChangeWatcher = new FileSystemWatcher(_directoryParent, _fileName);
					_directoryChangeWatcher.Changed += DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Created += DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Deleted += DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Renamed += DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.IncludeSubdirectories = true;
					_directoryChangeWatcher.EnableRaisingEvents = true;

					_renameChangeWatcher = new FileSystemWatcher(_directoryParent);
					_renameChangeWatcher.Renamed += RenameChangeWatcher_Renamed;
					_renameChangeWatcher.IncludeSubdirectories = true;
					_renameChangeWatcher.EnableRaisingEvents = true;
				}
				catch (Exception e)
				{
					// Start never throws; an error such as a missing parent folder is only logged.
					ApplicationLog.WriteError(e);
				}
			}
		}

		public void Stop()
		{
			lock (_syncRoot)
			{
				if (_directoryChangeWatcher != null)
				{
					_directoryChangeWatcher.EnableRaisingEvents = false;
					_directoryChangeWatcher.Changed -= DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Created -= DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Deleted -= DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Renamed -= DirectoryChangeWatcher_Changed;
					_directoryChangeWatcher.Dispose();
					_directoryChangeWatcher = null;
				}

				if (_renameChangeWatcher != null)
				{
					_renameChangeWatcher.EnableRaisingEvents = false;
					_renameChangeWatcher.Renamed -= RenameChangeWatcher_Renamed;
					_renameChangeWatcher.Dispose();
					_renameChangeWatcher = null;
				}
			}
		}

		private void DirectoryChangeWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			bool changed;
			lock (_syncRoot)
			{
				// A null watcher means Stop already ran, so a late event is dropped.
				changed = _directoryChangeWatcher != null && string.Compare(e.FullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0;
			}
			// Raised outside the lock, so a handler that takes its own lock can't deadlock with
			// a Stop called under that lock.
			if (changed)
			{
				OnChanged();
			}
		}

		private void RenameChangeWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Matches three renames: the watched folder renamed away, or another folder renamed
			// onto its path, each where the new path holds the file; or the file itself renamed
			// away.
			if ((string.Compare(e.OldFullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
				File.Exists(Path.Combine(e.FullPath, _fileName))) ||
				(string.Compare(e.FullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
				File.Exists(Path.Combine(e.FullPath, _fileName))) ||
				(string.Compare(e.OldFullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0))
			{
				OnChanged();
			}
		}

		private void OnChanged()
		{
			Changed(this, EventArgs.Empty);
		}


	}
}
