/*
 * Wraps a native result-file library behind a per-instance handle, opens the file lazily from Path
 * on first use, and caches the name lists it reads. Each public query checks fileIsOpen, opens the
 * file if needed, calls the native function under lock(this), and turns a nonzero error code into
 * an IOException carrying the native error text. String results come back in fixed-size chunks
 * through ExecuteStringBuilderMethod and are split on semicolons, with a "NULL" entry dropped.
 * Changing Path or disposing closes the native instance and clears the caches; a static
 * constructor opens the native wrapper once and closes it when the AppDomain unloads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Melmedex.MultiphysicsCoupling.Wrappers
{
    /// <summary>
    /// Interface for SCResultFile.dll. Contains static methods for setting up and closing wrapper, 
    /// and non-static methods for using the access SCResult files
    /// </summary>
    public class SCResultFile : IDisposable
    {        
        /// <summary>
        /// Chunk size for native string reads. Buffers are sized MAXLEN + 1 = 101 characters and
        /// each native call is asked for at most that many, so longer strings take several calls.
        /// </summary>
        private const int MAXLEN = 100;

        /// <summary>
        /// Native instance handle returned by OpenResultFile. It is -1 until a file has been opened
        /// and is passed as the first argument of every native call.
        /// </summary>
        private int id;

        /// <summary>
        /// Guards lazy opening: each query opens the file from path while this is false. It is set
        /// only after a successful native open and cleared only after a successful close.
        /// </summary>
        private bool fileIsOpen;
        private string path;

        /// <summary>
        /// Cached chartable data names. They count as missing when null or empty, and are reset by
        /// DeleteChartableData and Clean.
        /// </summary>
        private string[] variables;
        /// <summary>
        /// Name caches, keyed first by chartable data name for level names, then by level for the
        /// raw parent name, child names and level data names. Each is locked on itself and cleared
        /// by Clean.
        /// </summary>
        private readonly Dictionary<string, string[]> levels;
        private readonly Dictionary<string, string> parentLevels;
        private readonly Dictionary<string, string[]> childLevels;
        private readonly Dictionary<string, string[]> levelDataNames;

        #region DLL Functions
        /// <summary>
        /// Native functions that return strings take a buffer, a character offset and a maximum
        /// length, and are read in chunks by ExecuteStringBuilderMethod. That method finds them by
        /// their C# name through reflection, so renaming one breaks the string passed there.
        /// </summary>
        [DllImport("SCResultFile.dll")]
        static extern void OpenWrapper();

        [DllImport("SCResultFile.dll")]
        static extern void CloseWrapper();

        [DllImport("SCResultFile.dll")]
        static extern int OpenResultFile(string scResultFileName, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern void CloseResultFile(int instanceId, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int GetChartableDataNames(int instanceId, StringBuilder chartableDataNames,
                                                int offset, int maxChars, out int iError);


        [DllImport("SCResultFile.dll")]
        static extern int GetLevelNamesByChartableData(int instanceId, StringBuilder levelNames,
                                                       int offset, int maxChars, string chartabelDataName, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int GetLevelDataNamesByLevel(int instanceId, StringBuilder levelDataNames,
                                                       int offset, int maxChars, string level, out int iError);

        /// <summary>
        /// EntryPoint keeps the native name while the C# name differs in case.
        /// ExecuteStringBuilderMethod looks the function up by the C# spelling GetParentlevelName.
        /// </summary>
        [DllImport("SCResultFile.dll", EntryPoint = "GetParentLevelName")]
        static extern int GetParentlevelName(int instanceId, StringBuilder levelDataNames,
                                                int offset, int maxChars, string level, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int GetChildLevelNames(int instanceId, StringBuilder levelDataNames,
                                                int offset, int maxChars, string level, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern UInt32 GetEndIndexByLevel(int instanceId, string levelName, out int iError); 

        [DllImport("SCResultFile.dll")]
        static extern UInt32 SetChartInfo(int instanceId, string chartableDataName, string levelName, 
                                        UInt32 startIndex, UInt32 endIndex, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern UInt32 SetChartInfoForRefinement(int instanceId, string chartableDataName, string baseLevelName, UInt32 baseLevelIndex, 
                                                        string refinementLevel, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern UInt32 GetChartableData(int instanceId, double[] dataArray, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern UInt32 GetLevelIndices(int instanceId, UInt32[] dataArray, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern UInt32 GetLevelData(int instanceId, string levelData, string levelName, double[] dataArray,
                                            UInt32 startIndex, UInt32 endIndex, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int GetMode(int instanceId, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int Refresh(int instanceId, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern int GetLastErrorDescription(int instanceId, StringBuilder errorDescription,
                                                    int offset, int maxChars);

        [DllImport("SCResultFile.dll")]
        static extern int GetResultStep(int instanceId, out int iError);

        [DllImport("SCResultFile.dll")]
        static extern double GetResultTime(int instanceId, out int iError);

        [DllImport("SCResultFile.dll")]
        private static extern void DeleteChartableData(int instanceId, string chartableDataName, out int iError); 

        #endregion

        #region Static Methods
        /// <summary>
        /// Runs once per AppDomain before the type is first used. A missing DLL is swallowed so the
        /// type still loads, but in that case the unload handler is never registered.
        /// </summary>
        static SCResultFile()
        {
            try
            {
                OpenWrapper();
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            }
            catch (DllNotFoundException)
            {
            }
        }
        #endregion
        #region Constructors

        public SCResultFile()
        {
            // -1 marks that no native instance exists yet.
            id = -1;
            this.levels = new Dictionary<string, string[]>();
            this.parentLevels = new Dictionary<string, string>();
            this.childLevels = new Dictionary<string, string[]>();
            this.levelDataNames = new Dictionary<string, string[]>(); 
        }
        #endregion
        #region Properties

        /// <summary>
        /// Setting a different path closes the current native instance and drops all cached names,
        /// so later queries reopen the new file lazily. Assigning the same path keeps the open file
        /// and its caches.
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set
            {
                if (this.path != value)
                    this.Clean();
                this.path = value;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns all descendants depth-first, with each child followed immediately by its own
        /// descendants. For A with children B and C, where B has child D, the result is B, D, C.
        /// </summary>
        public List<string> Children(string levelName)
        {
            List<string> result = new List<string>();
            string[] childLevelNames = this.GetChildLevelNames(levelName);

            if (childLevelNames != null)
            {
                foreach (string childLevelName in childLevelNames)
                {
                    result.Add(childLevelName);
                    result.AddRange(this.Children(childLevelName));
                }
            }
                
            return result;
        }

        /// <summary>
        /// Walks upward from levelName and returns ancestors nearest first. It stops at an empty
        /// parent or the literal "NULL" that the native library reports for a root. For C under B
        /// under A, Parents("C") gives B, A; an empty or null levelName gives an empty list.
        /// </summary>
        public List<string> Parents(string levelName)
        {
            List<string> result = new List<string>();
            if(!string.IsNullOrEmpty(levelName))
            {
                string parent = this.GetParentlevelName(levelName);

                if(!string.IsNullOrEmpty(parent) && parent != "NULL") 
                {
                    result.Add(parent);
                    result.AddRange(this.Parents(parent));
                }
            }
            
            return result;
        }

        /// <summary>
        /// Setting Path first means a different file name closes the current instance and clears
        /// the caches before the open check. The same name with the file already open does nothing.
        /// After a successful open, Refresh is called on the new instance. The IOException from a
        /// failed open also carries the native error code.
        /// </summary>
        public void OpenResultFile(string scResultFileName)
        {
            lock (this)
            {
                this.Path = scResultFileName;
                if (!this.fileIsOpen)
                {
                    int iError;
                    this.id = OpenResultFile(this.Path, out iError);
                    if (iError != 0)
                        throw new IOException(this.GetLastErrorDescription(), iError);
                    this.fileIsOpen = true;
                    this.Refresh();
                }
            }
        }

        public void CloseResultFile()
        {
            // Returns silently when there is no path or nothing is open. A file deleted on disk
            // still has its native instance closed.
            if (this.path == null || !(this.fileIsOpen))
                return;

            lock (this)
            {
                int iError;
                CloseResultFile(this.id, out iError);
                if (iError != 0)
                    throw new IOException(this.GetLastErrorDescription());
                // Reached only on success, so a failed close leaves the file counted as open.
                this.fileIsOpen = false;
            }
        }

        /// <summary>
        /// The cached list is returned only when it is non-empty, so an empty result is queried
        /// again on every call. In mode 1 the native query is skipped and the null or empty cache
        /// is returned as it is. The reply is split on ";" with empty entries removed; for example,
        /// "Temp;Pressure;" gives Temp and Pressure.
        /// </summary>
        public string[] GetChartableDataNames()
        {
            if (this.variables != null && this.variables.Length != 0) return this.variables;
            
            if(!this.fileIsOpen) this.OpenResultFile(this.Path);
            if (this.GetMode() == 1) return this.variables;
            
            int iError;
            string retVal;
            lock (this)
                retVal = this.ExecuteStringBuilderMethod("GetChartableDataNames", out iError);
            if (iError != 0) throw new IOException(this.GetLastErrorDescription());
            string[] result = retVal.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            this.variables = result;
            return this.variables;
        }

        /// <summary>
        /// Unlike GetChartableDataNames, a cached empty array counts as a hit. The cache check and
        /// the store take separate locks, so two threads may both query; the store overwrites an
        /// existing key instead of calling Add, which would throw on a duplicate. In mode 1 it
        /// returns null, the value TryGetValue leaves on a miss, and caches nothing.
        /// </summary>
        public string[] GetLevelNamesByChartableData(string chartableDataName)
        {
            string[] result;
            lock (this.levels) if (this.levels.TryGetValue(chartableDataName, out result)) 
                return result;

            if(!this.fileIsOpen) this.OpenResultFile(this.Path);
            if (this.GetMode() == 1) return result;
            
            int iError;
            string levelNames;
            lock (this) levelNames = this.ExecuteStringBuilderMethod("GetLevelNamesByChartableData", out iError, chartableDataName);
            if (iError != 0) throw new IOException(this.GetLastErrorDescription());

            List<string> resultAsStrings = new List<string>(levelNames.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
            // List.Remove drops only the first "NULL" entry; for example, "Step;NULL;" yields just
            // Step.
            resultAsStrings.Remove("NULL");

            result = resultAsStrings.ToArray();

            lock (this.levels)
                if (this.levels.ContainsKey(chartableDataName)) this.levels[chartableDataName] = result;
                else this.levels.Add(chartableDataName, result);
            
            return result;
        }

        /// <summary>
        /// Follows the same cache-then-query pattern as GetLevelNamesByChartableData, keyed by
        /// level name, including the null return in mode 1.
        /// </summary>
        public string[] GetLevelDataNamesByLevel(string level)
        {
            string[] result;
            lock (this.levelDataNames) if (this.levelDataNames.TryGetValue(level, out result))
                return result;

            if(!this.fileIsOpen) this.OpenResultFile(this.Path);
            if (this.GetMode() == 1) return result;
            
            int iError;

            string levelDataNames;
            lock (this)
                levelDataNames = this.ExecuteStringBuilderMethod("GetLevelDataNamesByLevel", out iError, level);
            if (iError != 0) throw new IOException(this.GetLastErrorDescription());

            List<string> resultAsStrings = 
                new List<string>(levelDataNames.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
            resultAsStrings.Remove("NULL");

            result = resultAsStrings.ToArray();

            lock (this.levelDataNames)
                if (this.levelDataNames.ContainsKey(level)) this.levelDataNames[level] = result;
                else this.levelDataNames.Add(level, result);

            return result;
        }

        /// <summary>
        /// Thin pass-through, like the index and data methods below. It opens the file lazily,
        /// calls the native function under lock, and throws an IOException with the native error
        /// text on a nonzero error. Otherwise it returns the native result unchanged.
        /// </summary>
        public uint GetEndIndexByLevel(string levelName)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = GetEndIndexByLevel(this.id, levelName, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// Caches the raw reply, including "NULL" for a level with no parent, which Parents treats
        /// as the end of the chain. It does not consult GetMode. The string passed to
        /// ExecuteStringBuilderMethod must match the extern's C# name, not its EntryPoint.
        /// </summary>
        public string GetParentlevelName(string level)
        {
            lock (this.parentLevels) if (this.parentLevels.ContainsKey(level)) return this.parentLevels[level];

            if(!this.fileIsOpen) this.OpenResultFile(this.Path);
            
            int iError;
            string result;
            lock (this)
                result = this.ExecuteStringBuilderMethod("GetParentlevelName", out iError, level);
            if (iError != 0) throw new IOException(this.GetLastErrorDescription());

            lock (this.parentLevels)
                if (this.parentLevels.ContainsKey(level)) this.parentLevels[level] = result;
                else this.parentLevels.Add(level, result);

            return result;
        }

        /// <summary>
        /// Cached per level like the other name lists, with one "NULL" entry removed. No GetMode
        /// check is made here.
        /// </summary>
        public string[] GetChildLevelNames(string level)
        {
            string[] result;
            lock (this.childLevels) if (this.childLevels.TryGetValue(level, out result))
                return result;

            if(!this.fileIsOpen) this.OpenResultFile(this.Path);
            
            int iError;
            string retValue;
            lock (this) retValue = this.ExecuteStringBuilderMethod("GetChildLevelNames", out iError, level);
            if (iError != 0) throw new IOException(this.GetLastErrorDescription());

            List<string> resultAsStrings = new List<string>(retValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
            resultAsStrings.Remove("NULL");

            result = resultAsStrings.ToArray();

            lock (this.childLevels)
                if (this.childLevels.ContainsKey(level)) this.childLevels[level] = result;
            else
                this.childLevels.Add(level, result);

            return result;
        }

        public uint SetChartInfo(string chartableDataName, string levelName, uint startIndex, uint endIndex)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = SetChartInfo(this.id, chartableDataName, levelName, startIndex, endIndex, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        public uint SetChartInfoForRefinement(string chartableDataName, string baseLevelName, 
                                                uint baseLevelIndex, string refinementLevel)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = SetChartInfoForRefinement(this.id, chartableDataName, baseLevelName, 
                                                    baseLevelIndex, refinementLevel, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// The native call writes into the caller's array, so the caller sizes it; this method
        /// neither allocates the array nor checks its length.
        /// </summary>
        public uint GetChartableData(double[] dataArray)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = GetChartableData(this.id, dataArray, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// Fills the caller-supplied array in the same way as GetChartableData.
        /// </summary>
        public uint GetLevelIndices(uint[] dataArray)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = GetLevelIndices(this.id, dataArray, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// startIndex and endIndex are passed straight through with no range check here.
        /// </summary>
        public uint GetLevelData(string levelData, string levelName, double[] dataArray, 
                                    uint startIndex, uint endIndex)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError;
            uint result;
            lock (this)
                result = GetLevelData(this.id, levelData, levelName, dataArray, startIndex, endIndex, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// Queried fresh each time. The chartable and level-data name methods call it after opening
        /// and skip their native query when it returns 1.
        /// </summary>
        public int GetMode()
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            int iError, result;
            lock (this)
                result = GetMode(this.id, out iError);
            if (iError != 0)
                throw new IOException(this.GetLastErrorDescription());
            return result;
        }

        /// <summary>
        /// Reads the native error text in 101-character chunks, advancing offset by the buffer
        /// capacity after each call. It stops once the return value is zero or negative. It does
        /// not check fileIsOpen and uses the current id, which is -1 before any open.
        /// </summary>
        public string GetLastErrorDescription()
        {
            string result = string.Empty;
            StringBuilder sb = new StringBuilder(SCResultFile.MAXLEN + 1);
            int offset = 0;
            while (true)
            {
                int errCode = GetLastErrorDescription(this.id, sb, offset, sb.Capacity);
                offset += sb.Capacity;
                result += sb.ToString();

                if (errCode <= 0) break;
            }

            return result;
        }

        /// <summary>
        /// Called by OpenResultFile right after each successful open. The lock is held through the
        /// error check, so the thrown description is read inside the same locked section.
        /// </summary>
        public int Refresh()
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            lock (this)
            {
                int iError;
                int result = Refresh(this.id, out iError);
                if (iError != 0)
                    throw new IOException(this.GetLastErrorDescription());
                return result;
            }
        }

        public int GetResultStep()
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            lock (this)
            {
                int iError;
                int result = GetResultStep(this.id, out iError);
                if (iError != 0)
                    throw new IOException(this.GetLastErrorDescription());
                return result;
            }
        }

        public double GetResultTime()
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);
            lock (this)
            {
                int iError;
                double result = GetResultTime(this.id, out iError);
                if (iError != 0)
                    throw new IOException(this.GetLastErrorDescription());
                return result;
            }
        }

        /// <summary>
        /// Only the chartable-name cache is cleared afterwards, so the next GetChartableDataNames
        /// reads the list again. Level caches keyed by the deleted name are kept.
        /// </summary>
        public void DeleteChartableData(string chartableDataName)
        {
            if (!this.fileIsOpen)
                this.OpenResultFile(this.Path);

            lock (this)
            {
                int iError;
                DeleteChartableData(this.id, chartableDataName, out iError);
                if (iError != 0)
                    throw new IOException(this.GetLastErrorDescription());
                this.variables = null; 
            } 
        }

        #region IDisposable Members
        /// <summary>
        /// Closes the native instance and clears the caches but keeps Path, so a later query
        /// reopens the same file lazily.
        /// </summary>
        public void Dispose()
        {
            this.Clean();
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion

        #region Helper Methods
        /// <summary>
        /// Unified method for constructing StringBuilder-parameterized methods
        /// </summary>
        /// <param name="method">name of the judge function</param>
        /// <param name="errorCode">out parameter for judge.error</param>
        /// <param name="additionalParameters">Parameters of the function other than the instanceId, sbuffer, 
        /// offset, maxstrlen and error(for instance level etc.)</param>
        /// <returns></returns>
        private string ExecuteStringBuilderMethod(string method, out int errorCode, params object[] additionalParameters)
        {
            // Static | NonPublic selects the private extern rather than the public instance method
            // of the same name, such as GetChartableDataNames.
            var methodInfo = typeof(SCResultFile).GetMethod(method,
                                                    System.Reflection.BindingFlags.Static
                                                    | System.Reflection.BindingFlags.NonPublic
                                                    | System.Reflection.BindingFlags.DeclaredOnly);
            
            if(methodInfo == null)
                throw new InvalidOperationException("No method with the name " + method + " exists");
            
            errorCode = 0;
            
            string result = string.Empty;
            StringBuilder sb = new StringBuilder(SCResultFile.MAXLEN + 1);
            // The argument order must match the extern signatures: instance id, buffer, offset and
            // maximum characters, then extra arguments such as a level name, then the out error
            // code last.
            var parameters = new List<object> {this.id, sb, 0, sb.Capacity};
            
            if(additionalParameters != null)
                parameters.AddRange(additionalParameters);
            
            // Placeholder for the out parameter; Invoke writes the native error back into this
            // array slot.
            parameters.Add(errorCode);

            int errCode;
            var listParameters = parameters.ToArray();
            
            do
            {
                // Each call writes the next chunk into the reused buffer. For a 250-character
                // reply the offsets are 0, 101 and 202, and the three chunks are joined. A
                // positive return asks for another chunk, while a nonzero error ends the loop with
                // the text read so far.
                errCode = (int) methodInfo.Invoke(null, listParameters);
                errorCode = (int) listParameters[listParameters.Length - 1];
                listParameters[2] = ((int) listParameters[2]) + ((int) listParameters[3]);
                result += sb.ToString();
            } while (errorCode == 0 && errCode > 0);

            return result;
        }

        /// <summary>
        /// Closes the native wrapper opened by the static constructor and unsubscribes itself.
        /// </summary>
        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            CloseWrapper();
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Shared by the Path setter and Dispose. Monitor locks are re-entrant, so CloseResultFile
        /// can take lock(this) again inside. Each cache is also locked on itself, matching the
        /// locks its readers use.
        /// </summary>
        private void Clean()
        {
            lock (this)
            {
                this.CloseResultFile();
                this.variables = null;
                lock (this.levels) this.levels.Clear();
                lock (this.parentLevels) this.parentLevels.Clear();
                lock (this.childLevels) this.childLevels.Clear();
                lock (this.levelDataNames) this.levelDataNames.Clear();
            } 
        }
        #endregion
    }
}
