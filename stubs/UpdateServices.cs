// Stand-in for the update server's admin API (Microsoft.UpdateServices.Administration), with only
// the members the cleanup tool calls. A server's state is a plain text file named after the
// server in the working directory, e.g. "localhost.wsus", one item a line ('#' starts a comment):
//   port 8530
//   ssl false
//   update KB100 superseded            flags: superseded, expired, approved, declined
//   update KB101 revisions=3           earlier revisions of the update
//   computer PC01 lastcontact=2024-01-05
//   file 0A1B.cab size=1048576 unneeded
// PerformCleanup does the chosen work on that state and writes it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Imitates the update server's cleanup API by editing a local state file instead of contacting
    /// a server: AdminProxy returns an UpdateServer that is both the server and its cleanup
    /// manager, and PerformCleanup reads every item line, changes or removes items according to the
    /// chosen scope, and writes all lines back in one pass.
    /// </summary>
    public interface IUpdateServer
    {
        ICleanupManager GetCleanupManager();
    }

    public interface ICleanupManager
    {
        CleanupResults PerformCleanup(CleanupScope cleanupScope);
    }

    public class CleanupScope
    {
        internal readonly bool Superseded, Expired, Obsolete, Compress, Computers, Files;

        public CleanupScope(bool declineSupersededUpdates, bool declineExpiredUpdates, bool cleanupObsoleteUpdates,
            bool compressUpdates, bool cleanupObsoleteComputers, bool cleanupUnneededContentFiles)
        {
            Superseded = declineSupersededUpdates;
            Expired = declineExpiredUpdates;
            Obsolete = cleanupObsoleteUpdates;
            Compress = compressUpdates;
            Computers = cleanupObsoleteComputers;
            Files = cleanupUnneededContentFiles;
        }
    }

    public class CleanupResults
    {
        public int SupersededUpdatesDeclined { get; internal set; }
        public int ExpiredUpdatesDeclined { get; internal set; }
        public int ObsoleteUpdatesDeleted { get; internal set; }
        public int ObsoleteComputersDeleted { get; internal set; }
        public int UpdatesCompressed { get; internal set; }
        public long DiskSpaceFreed { get; internal set; }
    }

    public static class AdminProxy
    {
        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection, int portNumber)
        {
            UpdateServer server = new UpdateServer(serverName + ".wsus");
            // No connection is made here, unlike the real proxy, which reaches the server over the
            // network; a missing state file, or a port or ssl line that differs from the
            // arguments, gives the WebException.
            if (server.Setting("port") != portNumber.ToString()
                || server.Setting("ssl") != useSecureConnection.ToString().ToLower())
                throw new WebException("Unable to connect to the remote server " + serverName + " on port "
                    + portNumber + (useSecureConnection ? " with SSL." : " without SSL."));
            return server;
        }
    }

    class UpdateServer : IUpdateServer, ICleanupManager
    {
        readonly string StateFile;

        internal UpdateServer(string stateFile)
        {
            StateFile = stateFile;
        }

        List<List<string>> ReadItems()
        {
            return File.ReadAllLines(StateFile)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList()).ToList();
        }

        internal string Setting(string name)
        {
            if (!File.Exists(StateFile))
                return null;
            List<string> item = ReadItems().FirstOrDefault(words => Is(words, name));
            return item == null ? null : item[1];
        }

        public ICleanupManager GetCleanupManager()
        {
            return this;
        }

        // Whether the item is a line of the given kind with a name or value after it.
        static bool Is(List<string> item, string kind)
        {
            return item.Count > 1 && item[0] == kind;
        }

        static string Value(List<string> item, string key)
        {
            string word = item.FirstOrDefault(w => w.StartsWith(key + "="));
            return word == null ? null : word.Substring(key.Length + 1);
        }

        public CleanupResults PerformCleanup(CleanupScope scope)
        {
            List<List<string>> items = ReadItems();
            List<List<string>> updates = items.Where(i => Is(i, "update")).ToList();
            CleanupResults results = new CleanupResults();
            foreach (List<string> update in updates)
            {
                bool declined = update.Contains("declined");
                if (scope.Superseded && !declined && update.Contains("superseded"))
                {
                    results.SupersededUpdatesDeclined++;
                    declined = true;
                    update.Add("declined");
                }
                if (scope.Expired && !declined && update.Contains("expired") && !update.Contains("approved"))
                {
                    results.ExpiredUpdatesDeclined++;
                    update.Add("declined");
                }
                if (scope.Obsolete && update.Contains("expired"))
                {
                    results.ObsoleteUpdatesDeleted++;
                    items.Remove(update);
                    continue;
                }
                string revisions = Value(update, "revisions");
                if (scope.Compress && revisions != null)
                {
                    results.UpdatesCompressed += int.Parse(revisions);
                    update.Remove("revisions=" + revisions);
                }
            }
            if (scope.Computers)
                results.ObsoleteComputersDeleted = items.RemoveAll(i => Is(i, "computer")
                    && DateTime.Now - DateTime.Parse(Value(i, "lastcontact"), CultureInfo.InvariantCulture) > TimeSpan.FromDays(30));
            if (scope.Files)
                foreach (List<string> file in items.Where(i => Is(i, "file") && i.Contains("unneeded")).ToList())
                {
                    results.DiskSpaceFreed += long.Parse(Value(file, "size"));
                    items.Remove(file);
                }
            File.WriteAllLines(StateFile, items.Select(words => string.Join(" ", words)));
            return results;
        }
    }
}
