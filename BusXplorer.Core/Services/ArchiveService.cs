using BusXplorer.Archive;
using BusXplorer.Archive.Entities;
using BusXplorer.Constant;
using BusXplorer.Core.Ioc;
using BusXplorer.Core.Messages;
using BusXplorer.Core.Utils;
using BusXplorer.Model.Protocol;
using BusXplorer.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BusXplorer.Core.Services;

[Service(typeof(IArchiveService), ServiceLifetime.Singleton)]
public class ArchiveService : IArchiveService
{
	private IMsgService msgService;
	private int insertCount;
	public ArchiveService(IMsgService msgService)
	{
		this.msgService = msgService;
	}


	public MessageDbContext DbContext { get; private set; }
	public string ArchivePath => DbContext?.FileName;
	public bool IsUnsaved { get; private set; }

	public async Task Open()
	{

		try
		{
			// The message service signals a cancelled dialog with OperationCanceledException.
			var path = await msgService.OpenArchive();
			await Open(path);
		}
		catch (OperationCanceledException)
		{
			Logger.Warn("用户取消打开文件");
		}
	}

	public async Task Open(string fileName)
	{
		try
		{
			Logger.Debug("打开文件: {path}", fileName);
			// DbContext is replaced only after LoadFile succeeds; the previous context is disposed
			// then, so its connection does not stay open.
			// 在 Open 后再关闭可以避免 SQLite File access denied
			var oldDb = DbContext;
			DbContext = await MessageDbContext.LoadFile(fileName);
			if (oldDb is not null)
			{
				await oldDb.DisposeAsync();
			}
			IsUnsaved = false;
			NotifyStatus();
		}
		catch (Exception ex)
		{
			Logger.Error("打开文件失败: {@ex}", ex);
			throw;
		}
	}

	public async Task Save()
	{
		// With no file yet, SaveAs picks one first; the save after it then runs on the newly
		// opened context.
		if (string.IsNullOrEmpty(ArchivePath))
		{
			Logger.Warn("要求保存文件，但暂时未指定文件名，将通过 SaveAs 另存为。");
			await SaveAs();
		}
		if (DbContext is not null)
		{
			await DbContext.SaveChangesAsync();
			IsUnsaved = false;
		}
	}

	public async Task SaveAs()
	{
		var oldDb = DbContext;
		try
		{
			var path = await msgService.SaveAsArchive();
			if (oldDb is not null)
			{
				Logger.Info("当前已打开数据库：" + oldDb.FileName);
				await oldDb.SaveChangesAsync();
				// 另存为时
				// - if 仍是原目录，说明调用者已经找 OS 要求返回不会重命名路径，与原来的相同
				// - if 重命名了路径，说明调用者已经找 OS 要求复制一份，需要手动复制

				// 已存在的文件, 需要判断是否是同一个文件
				if (FileUtil.IsSamePath(path, oldDb.FileName))
				{
					// nothing to do
					return;
				}
				else
				{
					// Copies the saved file over the target, overwriting it, and the copy becomes
					// the open archive.
					File.Copy(oldDb.FileName, path, true);
				}
			}
			// Open disposes the old context once the copy is open.
			await Open(path);
		}
		catch (OperationCanceledException)
		{
			Logger.Warn("用户取消保存。");
		}
		catch (Exception ex)
		{
			Logger.Error("保存文件失败: {@ex}", ex);
			// On failure the old context is restored, so later saves go to the original file.
			if (oldDb is not null)
			{
				this.DbContext = oldDb;
				this.IsUnsaved = false;
				NotifyStatus();
			}
			throw;
		}
	}

	public async Task New()
	{
		Logger.Info("新建文件");
		var oldDb = DbContext;
		try
		{
			var path = await msgService.SaveAsArchive();
			if (oldDb is not null)
			{
				Logger.Info("当前已打开数据库：" + oldDb.FileName);
				await oldDb.SaveChangesAsync();
			}
			// The chosen path is opened as an archive. No data is copied from the old one.
			// Open disposes the old context once the new one is open.
			await Open(path);
		}
		catch (OperationCanceledException)
		{
			Logger.Warn("用户取消新建。");
		}
		catch (Exception ex)
		{
			Logger.Error("保存文件失败: {@ex}", ex);
			throw;
		}
	}

	public async Task Close()
	{
		Logger.Info("关闭已打开的文件。");
		// Cleared even when nothing is open. Subscribers receive a message with a null context.
		IsUnsaved = false;
		if (DbContext is not null)
		{
			await DbContext.SaveChangesAsync();
			await DbContext.DisposeAsync();
			DbContext = null;
		}
		NotifyStatus();
	}

	private void NotifyStatus()
	{
		WeakReferenceMessenger.Default.Send(new ArchiveChangedMessage(DbContext));
	}

	public void Add(CANProto proto)
	{
		DbContext?.Add(ProtoEntityMapper.ToMessageEntity(proto));
		// Subscribers are notified even when no archive is open and nothing is stored.
		WeakReferenceMessenger.Default.Send(new ProtoDataMessage<CANProto>(proto));
		// Post-increment, so the first save happens on the 12th Add and then every 12 adds. The
		// save finishes before Add returns, and its errors reach the caller.
		if (insertCount++ > 10)
		{
			insertCount = 0;
			DbContext?.SaveChanges();
		}

	}

	public async Task<IList<CANProto>> QueryCAN()
	{
		if (DbContext is null)
		{
			Logger.Warn("数据库暂未初始化，无法查询。");
			return [];
		}
		var proto = CmdProtocolEnum.CAN.ToString();
		return await Task.FromResult(Query(proto).Select(ProtoEntityMapper.ToCANProto).ToList());
	}

	private ParallelQuery<MessageEntity> Query(string proto)
	{
		// 限制单次查询的最大数据量
		const int MaxQueryLimit = 1_000_000;
		// AsParallel loads the Messages set and filters it in memory rather than in the database.
		// OrderBy and Take then cap the result at the earliest million rows.
		return DbContext.Messages.AsParallel()
				.Where(x => x.Protocol == proto)
				.OrderBy(x => x.CreatedAt)
				.Take(MaxQueryLimit);
	}
}
