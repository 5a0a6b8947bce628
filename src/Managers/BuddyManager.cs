/*
 * Builds a user's buddy list: non-deleted colleagues from the same company, with roles, department
 * and device locations eager-loaded, merged with that user's personal contacts. It also loads one
 * buddy with the same related data, and resets every online user to offline. Each method opens and
 * disposes its own database context, so returned entities are not tracked afterwards.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Security;
using RalreRa.Server.Db;
using System.Collections.Generic;
using RalreRa.Core.Models;
using RalreRa.Core.Extensions;
using RalreRa.Core.Enums;

namespace RalreRa.Server.Managers
{
	public class BuddyManager
	{
		
		/// <summary>
		/// Key used to collapse entries for the same person when colleagues and personal contacts
		/// overlap.
		/// </summary>
		static Func<User, string> usernameSelector = u => u.Username;
		public static List<User> GetBuddies(int targetUserId) 
		{
			using(var context = new LorvirenDb()) 
			{ 	
				List<User> colleagues;
				List<User> personalContacts;
				var user = context.Users.Find(targetUserId);
				colleagues = context.Users.Include(u => u.Roles)
				                     .Include(u => u.Department)
				                     .Include(u => u.Devices.Select(d => d.Location))
				                     .Where(u => !u.IsDeleted && u.Id != targetUserId && u.CompanyId == user.CompanyId).ToList();
				personalContacts = UserManager.GetUsersThatArePersonalContacts(targetUserId);
				// Personal contacts are appended after colleagues and duplicates are removed by
				// Username; the last filter also drops the target if they appear among their own
				// personal contacts.
				return colleagues.Concat(personalContacts).DistinctBy(usernameSelector).Where(u => u.Id != targetUserId).ToList();
			}
		}

		public static User GetBuddy(int userId)
		{
			using(var context = new LorvirenDb()) 
			{ 	
				return context.Users.Include(u => u.Roles)
				                    .Include(u => u.Department)
				                    .Include(u => u.Devices.Select(d => d.Location))
				                    .Where(u => u.Id == userId && !u.IsDeleted)
				                    .FirstOrDefault();
			}
		}

		public static void SetEveryoneOffline()
		{
			using(var context = new LorvirenDb()) 
			{ 	
				var users = context.Users.Where(u => u.Presence != Presence.Offline);
				foreach(var user in users)
				{
					user.Presence = Presence.Offline;
				}
				
				// All presence changes are saved together in one call.
				context.SaveChanges();
			}
		}
	}
}
