/*
 * Static helpers for files attached to internal chats, each opening its own short-lived database
 * context. Listing returns the newest 25 not-deleted files of a chat, while logging stamps the
 * uploader and saves a new record. A file id can be turned into an AES-based token and later
 * parsed back into the record. A record is returned only while its file still exists on disk.
 * Deleting removes the disk file and flags the row rather than removing it.
 */
using RalreRa.Core.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace RalreRa.Server.Managers
{
    public class InternalChatFileManager
    {
        public static List<InternalChatFile> GetInternalChatFiles(int chatId)
        {
            using (LorvirenDb lorvirenDb = new LorvirenDb())
            {
                // User and chat are loaded in the same query so callers can read them after the
                // context is disposed.
                return lorvirenDb.InternalChatFiles
                    .Include(icm => icm.User)
                    .Include(icm => icm.InternalChat)
                    .Where(file => file.InternalChat.Id == chatId && file.IsDeleted == false)
                    .OrderByDescending(m => m.CreatedOn)
                    .Take(25)
                    .ToList();
            }
        }

        public static InternalChatFile LogInternalChatFile(int currentUserId, InternalChatFile internalChatFile)
        {
            using (LorvirenDb lorvirenDb = new LorvirenDb())
            {
                internalChatFile.UserId = currentUserId;
                lorvirenDb.InternalChatFiles.Add(internalChatFile);
                lorvirenDb.SaveChanges();
                // Find runs after SaveChanges so the returned object carries its uploader.
                internalChatFile.User = lorvirenDb.Users.Find(internalChatFile.UserId);
                return internalChatFile;
            }
        }

        public static InternalChatFile GetInternalChatFile(int fileId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                InternalChatFile internalChatFile = db.InternalChatFiles
                    .Include(f => f.InternalChat)
                    .FirstOrDefault(f => f.Id == fileId);
                if (internalChatFile != null)
                {
                    string internalChatFilePath = InternalChatFile.GetInternalChatFilePath(internalChatFile);
                    // A record whose disk file is gone is treated the same as a missing record.
                    if (!File.Exists(internalChatFilePath))
                        return null;
                    return internalChatFile;
                }
            }
            return null;
        }

        public static string GenerateToken(int fileId, DateTime timestamp)
        {
            return AES.GenerateIDToken(fileId, timestamp);
        }

        public static InternalChatFile ParseFileToken(string token)
        {
            // int.Parse throws on a non-numeric parsed id instead of returning null.
            return GetInternalChatFile(int.Parse(AES.ParseIDToken(token)));
        }

        public static void DeleteInternalChatFile(int fileId)
        {
            using (LorvirenDb lorvirenDb = new LorvirenDb())
            {
                InternalChatFile internalChatFile = lorvirenDb.InternalChatFiles
                    .Include(f => f.InternalChat)
                    .FirstOrDefault(f => f.Id == fileId);
                if (internalChatFile == null)
                    return;
                string internalChatFilePath = InternalChatFile.GetInternalChatFilePath(internalChatFile);
                if (File.Exists(internalChatFilePath))
                    File.Delete(internalChatFilePath);
                // The row is kept but flagged, which the listing query filters out.
                internalChatFile.IsDeleted = true;
                lorvirenDb.SaveChanges();
            }
        }
    }
}
