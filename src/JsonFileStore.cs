/*
 * Keeps one JSON settings file open as a stream and holds its parsed tree in Content. Open must
 * run before Write: it reads the file and falls back to an empty object when parsing fails. Open
 * also turns native JSON arrays into uid-keyed objects with an array marker and, if any were
 * turned, writes the tree straight back. Write applies operations to Content in place, serializes
 * the result from the start of the stream and remembers it, so the next Open can report in
 * HasChanges whether the file differs. File change notifications are merged behind a random delay
 * into one ContentChanged.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Configuration.Core;
using QuareFen.Core.Contracts.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuareFen.Configuration
{
    internal class JsonFileStore : IDisposable
    {
        internal static readonly JsonMergeSettings mergeSettings = new JsonMergeSettings
            {MergeArrayHandling = MergeArrayHandling.Replace};

        /// <summary>
        /// Returned by Open so the caller decides when that call's stream is closed.
        /// </summary>
        private class ReleaseHandle : IDisposable
        {
            private readonly Stream stream;

            public ReleaseHandle(Stream stream)
            {
                this.stream = stream;
            }

            public void Dispose()
            {
                stream.Dispose();
            }
        }

        private readonly SettingsFile jsonFile;
        private readonly ILogger logger;
        private readonly JsonStreamSerializer jContainerSerializer = new JsonStreamSerializer();
        /// <summary>
        /// Holds 1 while a delayed ContentChanged is waiting and 0 otherwise. It is changed only
        /// through Interlocked, so concurrent file events agree on its value.
        /// </summary>
        private int refreshFromFilePending = 0;

        /// <summary>
        /// Holds the tree from the most recent Write. It is null until then, which makes the first
        /// Open report HasChanges as true.
        /// </summary>
        private JObject lastWriteContent;
        private Stream jsonFileStream;

        public JsonFileStore(ILogger logger, string fileName)
        {
            // SettingsFile is built from the absolute path, so a bare file name watches the working
            // folder.
            FileName = Path.GetFullPath(fileName);
            jsonFile = new SettingsFile(FileName);
            jsonFile.FileChanged += JsonFile_FileChanged;
            this.logger = logger;
        }

        public event EventHandler<EventArgs> ContentChanged;

        public string FileName { get; private set; }

        public IDisposable Open()
        {
            // Reopening closes the stream from the previous Open first.
            jsonFileStream?.Dispose();

            jsonFileStream = jsonFile.Open();
            var releaseHandle = new ReleaseHandle(jsonFileStream);

            try
            {
                try
                {
                    Content = (JObject)jContainerSerializer.Deserialize(jsonFileStream);
                }
                catch (Exception e)
                {
                    logger.LogError(string.Empty, e);
                    // A parse failure is logged and then treated like an empty file.
                    Content = null;
                }

                if (Content == null)
                {
                    Content = new JObject();
                }

                bool hasBeenModified = FixArrayStructure(Content);
                // JToken.DeepEquals is false when one side is null, so HasChanges is true on the
                // first Open. After that, it tells whether the file differs from what this
                // instance last wrote.
                HasChanges = !JToken.DeepEquals(Content, lastWriteContent);

                if (hasBeenModified)
                {
                    // An empty operation list rewrites the file with the converted arrays and
                    // updates lastWriteContent.
                    Write(new WriteOperation[0]);
                }
            }
            catch (Exception)
            {
                // On any failure the stream is closed, and the caller gets the exception instead
                // of a handle.
                releaseHandle.Dispose();
                throw;
            }

            return releaseHandle;
        }

        public JObject Content { get; private set; }

        public bool HasChanges { get; private set; }

        public void Write(System.Collections.Generic.IEnumerable<WriteOperation> writeOperations)
        {
            if (jsonFileStream == null)
            {
                throw new InvalidOperationException("You must call Open() first");
            }

            jsonFileStream.Position = 0;

            // CreateAndApply does not clone, so Content itself is modified and result is that same
            // object.
            JObject result = JObjectState.CreateAndApply(Content, writeOperations).JObject;

            // intentionally not using a using here
            jContainerSerializer.Serialize(jsonFileStream, result);

            Content = lastWriteContent = result;
        }

        private void JsonFile_FileChanged(object sender, EventArgs e)
        {
            OnJsonFileChangedAsync().Forget(logger);
        }

        private async Task OnJsonFileChangedAsync()
        {
            // Only the caller that moves the flag from 0 to 1 schedules a refresh, and events
            // arriving during the delay return at once. Example: forty events within one second
            // raise ContentChanged once.
            var refreshFromFileWasNotAlreadyPending = Interlocked.CompareExchange(ref refreshFromFilePending, 1, 0);
            if (refreshFromFileWasNotAlreadyPending == 0)
            {
                // File might have been changed by multiple processes at the same time (e.g Word/Composer)
                // When that happens, flooding each process with hundreds of File.Changed won't help.
                // Let's introduce a small delay to prevent this
                await Task.Delay(new Random().Next(1000, 2000)).ConfigureAwait(false);

                // The flag is cleared before raising, so a change seen while handlers run
                // schedules another refresh.
                Interlocked.Exchange(ref refreshFromFilePending, 0);
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool FixArrayStructure(JObject jObject)
        {
            return FixArraysRecursive(jObject);
        }

        /// <summary>
        /// Returns true when any JArray at or below jToken was converted.
        /// </summary>
        private bool FixArraysRecursive(JToken jToken)
        {
            bool result = false;
            if (jToken.Type == JTokenType.Object)
            {
                JObject jO = jToken as JObject;
                foreach (var item in jO.Properties())
                {
                    result |= FixArraysRecursive(item.Value);
                }
            }
            else if (jToken.Type == JTokenType.Array)
            {
                JArray jArray = jToken as JArray;
                var fixedValue = FixArray(jArray);
                // The converted container is walked as well, so arrays nested in arrays are
                // converted too.
                FixArraysRecursive(fixedValue);
                result = true;
            }

            return result;
        }

        // this fix is required because of earlier versions which had
        // json arrays instead of how specified by this library
        // in the json containers, arrays are specified as "array_name": { "uuid": { "id" : 1} };
        // uuid - means the value of the "$id" to be auto generated
        private JObject FixArray(JArray jArray)
        {
            // Example: "list": [1, [2]] becomes an object with the marker set to true, a new-uid
            // property holding 1, and a new-uid property holding a converted object that contains
            // 2. Each element gets a fresh GUID, so the uids differ on every conversion.
            JObject oContainer = new JObject();
            oContainer[Schema.ArrayPropertyName] = true;

            for (int i = 0; i < jArray.Count; i++)
            {
                JToken oNextItem = jArray[i];
                oContainer[Guid.NewGuid().ToString()] = oNextItem;
            }

            ((JProperty)jArray.Parent).Value = oContainer;
            return oContainer;
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // The file and the stream are disposed in finally, so they are still
                        // released if detaching the handler throws.
                        jsonFile.FileChanged -= JsonFile_FileChanged;
                    }
                    finally
                    {
                        jsonFile.Dispose();
                        jsonFileStream?.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
