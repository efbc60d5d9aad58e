/*
 * Exposes a typed settings tree of T backed by a JSON file, read and modified inside Open or
 * OpenAsync callbacks on the owner thread. Each open acquires the file store, loads its content
 * into the memory store, runs the callback in a memory transaction, commits it, writes the
 * accumulated operations to the file in one call, releases the file and then raises queued change
 * events. Calls from other threads are posted to the SynchronizationContext captured at
 * construction, as are reloads triggered by external file changes. Proxy creation, type metadata
 * and property lists come from the abstract members.
 */
using Newtonsoft.Json.Linq;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Configuration.Core;
using QuareFen.Configuration.Core.Box;
using System;
using System.Collections.Generic;
using TypeInfo = QuareFen.Configuration.Core.TypeInfo;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace QuareFen.Configuration
{
	public abstract class JsonSettings<T> : ISettingsRoot, IProxyGenerator, ITypeInfoProvider, IJsonSettings<T>, IDisposable
		where T : class
	{
		private readonly JsonMemoryStore memoryStore;
		private readonly JsonFileStore fileStore;
		private readonly SynchronizationContext synchronizationContext;
		private readonly NotifyChangedPropagator propertyChangedSubject;
		private readonly DynamicReader dynamicReader;
		private readonly DynamicWriter dynamicWriter;
		private readonly DetachedEntities detachedEntities;
		private readonly ObjectTreeNode rootNode;
		private readonly ILogger logger;
		private readonly int threadId;

		public JsonSettings(ILogger logger, string fileName)
		{
			if (logger == null) throw new ArgumentNullException("logger cannot be null");

			// The constructing thread must have a SynchronizationContext; that thread becomes the
			// owner every later call is checked against.
			this.synchronizationContext = SynchronizationContext.Current;
			if (this.synchronizationContext == null)
				throw new InvalidOperationException("The owner thread must have SynchronizationContext.Current set");

			this.threadId = Thread.CurrentThread.ManagedThreadId;

			this.memoryStore = new JsonMemoryStore(logger);
			this.fileStore = new JsonFileStore(logger, fileName);
			this.fileStore.ContentChanged += this.FileStore_ContentChanged;

			this.dynamicReader = new DynamicReader(memoryStore);
			this.dynamicWriter = new DynamicWriter(memoryStore);
			// The propagator subscribes to memory store notifications now, but forwards nothing
			// until Target is set below.
			this.propertyChangedSubject = new NotifyChangedPropagator(this.memoryStore);

			this.detachedEntities = new DetachedEntities(this, this);


			TypeInfo rootTypeInfo = GetTypeInfo(typeof(T));
			this.rootNode = (ObjectTreeNode) TreeNodeFactory.CreateNode(null, null, rootTypeInfo, this, this.detachedEntities, this);
			this.rootNode.Reader = this.dynamicReader;
			this.rootNode.Writer = this.dynamicWriter;

			// Reading Root initializes the root node; if its instance is not an
			// INotifyChangedPropagator, Target stays null and change notifications are dropped.
			this.propertyChangedSubject.Target = this.Root as INotifyChangedPropagator;
			this.logger = logger;
		}

		protected abstract object CreateInterfaceProxy(Type type, InterfaceInterceptor interfaceInterceptor);

		protected abstract TypeInfo CreateTypeInfo(Type type);

		protected abstract IEnumerable<PropertyInfo> GetPropertyInfo(Type type);


		public bool IsOpen { get; set; }

		object IProxyGenerator.CreateProxy(TreeNode owner, IProxyRepository proxyRepository)
		{
			return this.CreateInterfaceProxy(owner.ResultBaseType, new InterfaceInterceptor(owner.ResultBaseType, owner, this, proxyRepository, this, this));
		}

		TypeInfo ITypeInfoProvider.GetTypeInfo(Type type) => GetTypeInfo(type);

		IEnumerable<QuareFen.Configuration.Core.Box.PropertyInfo> ITypeInfoProvider.GetPropertyInfo(Type type) => this.GetPropertyInfo(type);

		protected TypeInfo GetTypeInfo(Type type)
		{
			// CreateTypeInfo runs once per type; its result is kept in typeInfoCache.
			if (!typeInfoCache.TryGetValue(type, out TypeInfo typeInfo))
				typeInfoCache.Add(type, typeInfo = CreateTypeInfo(type));

			return typeInfo;
		}

		/// <summary>
		/// Off the owner thread the action is posted to the captured context and its task awaited;
		/// on the owner thread it runs inline.
		/// </summary>
		private async Task PostOnSynchronizationContextIfNecessary(Func<Task> asyncAction)
		{
			if (CheckAccess() == false)
			{
				await this.synchronizationContext.PostAsync(async () =>
				   {
					   await asyncAction().ConfigureAwait(false);
				   }).ConfigureAwait(false);

			}
			else
			{
				await asyncAction().ConfigureAwait(false);
			}
		}

		private void PostOnSynchronizationContextIfNecessary(Action action)
		{
			if (CheckAccess() == false)
			{
				// The posted action is not awaited, so an off-thread caller returns before it
				// runs.
				this.synchronizationContext.Post(_ => action(), null);
			}
			else
			{
				action();
			}
		}

		/// <summary>
		/// GetResult blocks the caller until the open finishes, including when the work was posted
		/// to the owner thread.
		/// </summary>
		public void Open(Action<IProxyFactory, T> action)
		{
			PostOnSynchronizationContextIfNecessary(async () =>
			  {
				  await OpenAsyncInternal(() =>
				  {
					  action(this.detachedEntities, Root);
				  }, false).ConfigureAwait(false);
			  }).GetAwaiter().GetResult();
		}

		public void Open(Action<T> action)
		{
			this.PostOnSynchronizationContextIfNecessary(async () =>
			  {
				  await OpenAsyncInternal(() => action(Root), false).ConfigureAwait(false);
			  }).GetAwaiter().GetResult();
		}



		async public Task OpenAsync(Action<T> action)
		{
			await PostOnSynchronizationContextIfNecessary(async () =>
			  {
				  await OpenAsyncInternal(() => action(Root), true).ConfigureAwait(false);
			  }).ConfigureAwait(false);
		}

		public async Task OpenAsync(Action<IProxyFactory, T> action)
		{
			await this.PostOnSynchronizationContextIfNecessary(async () =>
			{
				await OpenAsyncInternal(() => action(this.detachedEntities, Root), true).ConfigureAwait(false);
			}).ConfigureAwait(false);
		}

		private Task OpenAsyncInternal(Action action, bool runAsync)
		{
			VerifyAccess();

			// Rejects re-entry, so calling Open from inside an Open callback throws.
			if (IsOpen)
				throw new InvalidOperationException("Settings are already open. Check if you are not accessing settings from inside the setting property changed event.");


			IDisposable gainedAccess = null;
			try
			{
				gainedAccess = this.fileStore.Open();
				IsOpen = true;

				// load cotent from file to memory.
				this.memoryStore.Update(this.fileStore.Content);

				// If the action throws, the transaction is disposed without Commit and rolls back;
				// the finally still releases the file, and the exception skips the deferred events
				// below.
				using (ITransaction transaction = this.memoryStore.BeginTransaction())
				{
					//apply modifications on memory
					action();

					transaction.Commit();
				}

				//single update on file
				WriteToFile(this.memoryStore.WriteOperations);

				// Cleared so the next open does not write the same operations again.
				this.memoryStore.RemoveAllWriteOperations();
			}
			finally
			{
				gainedAccess?.Dispose();
				IsOpen = false;
			}

			// Events are raised after IsOpen is false and the file is released, so handlers can
			// start a new Open.
			this.memoryStore.RaiseDeferredPropertyChangedEvents();
			return Task.CompletedTask;
		}
		
		/// <summary>
		/// The root node is initialized lazily on first access.
		/// </summary>
		private T Root
		{
			get
			{
				VerifyAccess();
				if (!rootNode.IsInitialized)
				{
					rootNode.Initialize();
				}
				return (T)rootNode.Instance;
			}
		}

		/// <summary>
		/// The first access runs an empty Open to load the file once; later accesses return Root
		/// without reloading, while external changes still arrive through
		/// OnFileStoreContentChanged.
		/// </summary>
		public T ReadOnly
		{
			get
			{
				VerifyAccess();

				if (!this.initialized)
				{
					Open(_ => { });
					this.initialized = true;
				}

				return Root;
			}
		}

		public void VerifyAccess()
		{
			if (threadId != Thread.CurrentThread.ManagedThreadId)
				throw new InvalidOperationException("This operation is allowed only on the thread that settings object was created");
		}

		public bool CheckAccess()
		{
			return threadId == Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Writes are only accepted inside an Open or OpenAsync callback, while IsOpen is true.
		/// </summary>
		void ISettingsRoot.VerifyIsOpen()
		{
			if (!IsOpen)
				throw new InvalidOperationException("You can't write outside Open/OpenAsync lambda");
		}


		private void FileStore_ContentChanged(object sender, EventArgs e)
		{
			OnFileStoreContentChanged();
		}

		/// <summary>
		/// The reload runs on the owner context; memory is only updated when the file store reports
		/// HasChanges, errors are logged rather than thrown, and Forget logs a failing task.
		/// </summary>
		private void OnFileStoreContentChanged()
		{
			IDisposable releaseHandle = null;
			this.synchronizationContext.PostAsync(() =>
			{
				try
				{
					releaseHandle = this.fileStore.Open();
					IsOpen = true;

					JObject content = this.fileStore.Content;

					if (this.fileStore.HasChanges)
					{
						this.memoryStore.Update(content);

						this.OnFileContentChanged();
					}
				}
				catch(Exception ex)
				{
					this.logger.LogError(string.Empty, ex);
				}
				finally
				{
					releaseHandle?.Dispose();
					IsOpen = false;
				}

				this.memoryStore.RaiseDeferredPropertyChangedEvents();
			}).Forget(this.logger);
		}

		protected virtual void OnFileContentChanged() { }

		private Task WriteToFileAsync(IEnumerable<WriteOperation> writeOperations) => WriteToFileInternal(writeOperations, true);

		private void WriteToFile(IEnumerable<WriteOperation> writeOperations) => WriteToFileInternal(writeOperations, false).GetAwaiter().GetResult();

		private async Task WriteToFileInternal(IEnumerable<WriteOperation> writeOperations, bool runAsync)
		{
			VerifyAccess();

			// A null or empty operation list skips the file write entirely.
			if (writeOperations?.Count() > 0)
			{
				if (runAsync)
				{
					// In async mode the file write runs on a thread-pool thread.
					await Task.Run(() =>
					{
						fileStore.Write(writeOperations);
					}).ConfigureAwait(false);
				}
				else
				{
					fileStore.Write(writeOperations);
				}
			}
		}

		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// disposedValue makes a second Dispose call do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			VerifyAccess();

			if (!disposedValue)
			{
				if (disposing)
				{
					this.memoryStore.Dispose();
					this.fileStore.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion

		private Dictionary<Type, TypeInfo> typeInfoCache = new Dictionary<Type, TypeInfo>();
		/// <summary>
		/// Set by ReadOnly after its first Open, so that load happens only once.
		/// </summary>
		private bool initialized = false;
	}
}
