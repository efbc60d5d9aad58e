/*
 * Holds the in-memory JSON settings state and sends each read and write either to the committed
 * state or, while a transaction is open, to a transaction state layered over it. BeginTransaction
 * creates that layer; committing replays its write operations onto the committed state, and
 * rolling back simply drops it. Update merges file content into both states, re-applying pending
 * write operations on top. Change notifications from the committed state are queued and only
 * delivered by RaiseDeferredPropertyChangedEvents. Most members check that they run on the
 * constructing thread.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Configuration.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuareFen.Configuration
{
	internal class JsonMemoryStore : IConfigStore, IDisposable
	{
		public event EventHandler<NotifyChangedEventArgs> NotifyChanged;

		public JsonMemoryStore(ILogger logger)
		{
			// The owner thread is fixed here; VerifyAccess compares every later caller against it.
			this.threadId = Thread.CurrentThread.ManagedThreadId;
			this.logger = logger;
		}

		public bool CanRead => true;

		public bool CanWrite => true;

		private void VerifyAccess()
		{
			if (threadId != Thread.CurrentThread.ManagedThreadId)
				throw new InvalidOperationException();
		}


		public void Dispose()
		{

		}

		public ITransaction BeginTransaction()
		{
			VerifyAccess();

			// Calling this again replaces any earlier transaction state, discarding its
			// uncommitted writes.
			this.transactionJsonState = new JObjectState(jsonState, new List<WriteOperation>(), false);
			return new Transaction(this);
		}

		public int ReadLength(IDynamicProperty dynamicProperty)
		{
			VerifyAccess();

			IReadOnlyPropertyPath propertyPath = new DynamicPropertyPath(dynamicProperty);
			int length = 0;
			if (transactionJsonState != null)
			{
				length = transactionJsonState.ReadLength(propertyPath);
			}
			else
			{
				length = jsonState.ReadLength(propertyPath);
			}

			return length;
		}

		public bool TryRead(IDynamicProperty dynamicProperty, out object value)
		{
			VerifyAccess();

			IReadOnlyPropertyPath propertyPath = new DynamicPropertyPath(dynamicProperty);
			bool recordFound = false;
			value = null;
			if (transactionJsonState != null)
			{
				recordFound = transactionJsonState.Read(propertyPath, out value);
			}
			else
			{
				recordFound = jsonState.Read(propertyPath, out value);
			}

			return recordFound;
		}

		public bool TryReadUid(IDynamicProperty dynamicProperty, int index, out string value)
		{
			VerifyAccess();

			IReadOnlyPropertyPath propertyPath = new DynamicPropertyPath(dynamicProperty);
			bool recordFound = false;
			value = null;
			if (transactionJsonState != null)
			{
				recordFound = transactionJsonState.ReadUid(propertyPath, index, out value);
			}
			else
			{
				recordFound = jsonState.ReadUid(propertyPath, index, out value);
			}

			return recordFound;
		}

		public void Write(IDynamicProperty dynamicProperty, object value, bool isNullable)
		{
			VerifyAccess();

			var propertyPath = new DynamicPropertyPath(dynamicProperty);
			// A null for a nullable property is stored as the SpecialValue.NullableNull marker; a
			// null for a non-nullable property passes through as plain null.
			value = isNullable == true && value == null ? SpecialValue.NullableNull : value;
			WriteOperation writeOperation = new WriteOperation(propertyPath, value);
			if (transactionJsonState != null)
			{
				transactionJsonState.Write(writeOperation);
			}
			else
			{
				jsonState.Write(writeOperation);
			}

		}

		private object ReadToken(Type baseType, JToken valueToken)
		{
			return valueToken.ToObject(baseType);
		}

		public void Update(JObject externalFileState)
		{
			VerifyAccess();

			if (transactionJsonState != null)
			{
				// An open transaction state is merged too, so reads inside the transaction see the
				// new file content with its own pending writes on top.
				Combine(transactionJsonState, externalFileState);
			}

			if (this.jsonState == null)
			{
				this.jsonState = new JObjectState((JObject)externalFileState.DeepClone(), true);
				// Removing before adding keeps exactly one handler attached however many times
				// Update runs.
				jsonState.NotifyChanged -= this.JsonState_PropertyChanged;
				jsonState.NotifyChanged += this.JsonState_PropertyChanged;
			}
			else
			{
				jsonState.NotifyChanged -= this.JsonState_PropertyChanged;
				jsonState.NotifyChanged += this.JsonState_PropertyChanged;
				Combine(jsonState, externalFileState);
			}
		}

		private void JsonState_PropertyChanged(object sender, NotifyChangedEventArgs e)
		{
			// Handlers are not invoked here; the notification is queued and delivered only when
			// RaiseDeferredPropertyChangedEvents runs.
			this.deferredPropertyChangedEvents.Enqueue(() => this.NotifyChanged?.Invoke(this, e));
		}

		private void Combine(JObjectState state, JObject externalFileState)
		{
			// The snapshot is the external content with this state's pending writes replayed on
			// it; properties missing from the snapshot are removed first, then the snapshot is
			// merged, and the pending writes are cleared because they now live in the merged
			// content.
			var jsonStateSnapshot = JObjectState.CreateAndApply(externalFileState, state.WriteOperations);
			var writeOperationForRemovedProperties = JObjectState.GetWriteOperationForRemovedProperties(state, jsonStateSnapshot);
			state.Apply(writeOperationForRemovedProperties);
			state.Combine(jsonStateSnapshot);
			state.RemoveAllWriteOperations();
		}

		public IEnumerable<WriteOperation> WriteOperations
		{
			get
			{
				VerifyAccess();
				// ToArray returns a copy, so callers can still enumerate it after
				// RemoveAllWriteOperations clears the list; before any Update this is empty.
				return this.jsonState?.WriteOperations.ToArray() ?? Enumerable.Empty<WriteOperation>();
			}
		}

		public void RemoveAllWriteOperations()
		{
			this.jsonState?.RemoveAllWriteOperations();
		}

		/// <summary>
		/// changes is OR-ed over every replayed write, so it is true if any one of them reported a
		/// change.
		/// </summary>
		private bool Commit()
		{
			VerifyAccess();
			bool changes = false;
			if (transactionJsonState != null)
			{
				try
				{
					if (transactionJsonState.WriteOperations.Any())
					{
						foreach (var writeOperation in transactionJsonState.WriteOperations)
							changes |= jsonState.Write(writeOperation);

						transactionJsonState.RemoveAllWriteOperations();
					}
				}
				finally
				{
					// Cleared even when a write throws, so later reads and writes go back to the
					// committed state.
					this.transactionJsonState = null;
				}
			}

			return changes;
		}

		private JObjectState transactionJsonState;

		public void RaiseDeferredPropertyChangedEvents()
		{
			// Each action is dequeued before it runs and its exception is logged, so one failing
			// handler does not stop the rest; actions queued during the loop also run.
			while (this.deferredPropertyChangedEvents.Count > 0)
			{
				var action = this.deferredPropertyChangedEvents.Dequeue();
				try
				{
					action.Invoke();
				}
				catch (Exception ex)
				{
					this.logger.LogError("Error occured while raising event handlers", ex);
				}
			}
		}

		private void Rollback()
		{
			VerifyAccess();
			transactionJsonState = null;
		}

		private void ForEachJObjectRecursive(JObject jobject, Action<JObject> action)
		{
			// Visits objects in pre-order and only descends through property values that are
			// JObjects, so objects inside arrays are not visited.
			action(jobject);
			foreach (JProperty jProperty in jobject.OfType<JProperty>())
			{
				if (jProperty.Value is JObject jPropertyObject)
					ForEachJObjectRecursive(jPropertyObject, action);
			}
		}

		/// <summary>
		/// completed makes Commit and Rollback one-shot, so disposing after Commit does nothing and
		/// a using block left without Commit rolls back.
		/// </summary>
		private class Transaction : ITransaction
		{
			public Transaction(JsonMemoryStore store)
			{
				this.store = store;
			}
			public bool Commit()
			{
				bool changes = false;

				if (!completed)
				{
					completed = true;
					changes = store.Commit();
				}

				return changes;
			}
			public void Rollback()
			{
				if (!completed)
				{
					completed = true;
					store.Rollback();
				}
			}
			public void Dispose()
			{
				Rollback();
			}

			private bool completed;
			private readonly JsonMemoryStore store;
		}

		private JObjectState jsonState;
		private readonly int threadId;
		private readonly ILogger logger;
		private Queue<Action> deferredPropertyChangedEvents = new Queue<Action>();
	}
}
