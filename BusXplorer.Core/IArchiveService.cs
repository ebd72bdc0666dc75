/*
 * Contract for the archive file that stores captured CAN messages, with default members deriving
 * names from ArchivePath.
 */
using BusXplorer.Archive;
using BusXplorer.Constant;
using BusXplorer.Model.Protocol;
using BusXplorer.Utils;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BusXplorer.Core;

public interface IArchiveService
{
	string ArchivePath { get; }

	public string ArchiveName => Path.GetFileName(ArchivePath);

	/// <summary>
	/// Fixed fallback archive in the app data directory, used when no file has been chosen.
	/// </summary>
	public string UnsavedFileName => Path.Combine(AppEnv.AppDataDir, "Unsaved.busx");
	MessageDbContext DbContext { get; }
	bool IsUnsaved { get; }

	Task Open();
	Task Open(string fileName);
	Task Save();
	Task SaveAs();
	Task New();
	Task Close();
	void Add(CANProto proto);
	Task<IList<CANProto>> QueryCAN();
}
