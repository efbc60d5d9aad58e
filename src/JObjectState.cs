/*
 * Keeps a JSON settings tree in a JObject and applies writes to it by path, where each path item
 * carries an expected schema type (Object, Array or Value). Arrays are stored as objects holding a
 * marker property plus one property per element. Reads and writes walk the path through
 * ReadJToken, which treats a token of the wrong shape as absent. Write records each operation in a
 * list that may be shared with the caller, while Apply replays operations without recording them.
 * When change events are enabled, every nested JObject is subscribed to CollectionChanged, and its
 * edits become NotifyChanged events carrying a stack of property names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using QuareFen.Configuration.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuareFen.Configuration
{
    internal sealed class JObjectState
    {
        /// <summary>
        /// Merging with Replace makes an incoming JArray replace the existing one instead of being
        /// combined item by item.
        /// </summary>
        private readonly static JsonMergeSettings mergeSettings = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace };

        /// <summary>
        /// Holds the operations recorded by Write, and HasChanges is true while it is non-empty. It
        /// keeps the list reference passed to the constructor, so entries also appear in the
        /// caller's list.
        /// </summary>
        private List<WriteOperation> writeOperations;

        /// <summary>
        /// When false, ForEachJObjectRecursive does nothing, so no handler is attached and this
        /// instance never raises NotifyChanged from collection changes.
        /// </summary>
        private readonly bool raiseChangeEvents;

        public event EventHandler<NotifyChangedEventArgs> NotifyChanged;

        /// <summary>
        /// Wraps the given JObject itself rather than a copy, so writes change the caller's tree.
        /// </summary>
        public JObjectState(JObject jObject) : this(jObject, new List<WriteOperation>(), false) { }
        public JObjectState(JObject jObject, bool raiseChangeEvents) : this(jObject, new List<WriteOperation>(), raiseChangeEvents) { }

        /// <summary>
        /// Deep-clones the other state's tree so writes here leave the source untouched, but it
        /// stores the passed operations list as it is.
        /// </summary>
        public JObjectState(JObjectState jObjectState, List<WriteOperation> writeOperations, bool raiseChangeEvents)
            : this((JObject)jObjectState.JObject.DeepClone(), writeOperations, raiseChangeEvents)
        {
        }

        private JObjectState(JObject jObject, List<WriteOperation> writeOperations, bool raiseChangeEvents)
        {
            JObject = jObject;
            this.writeOperations = writeOperations;
            this.raiseChangeEvents = raiseChangeEvents;
            // Subscribes every nested JObject present now. Objects created later are subscribed by
            // AddMissingToken and Combine.
            SubscribeForChangeEventsRecursive(JObject);
        }


        public JObject JObject { get; }

        public IEnumerable<WriteOperation> WriteOperations => writeOperations;

        /// <summary>
        /// Records the operation before applying it, so the operation is kept even when the write
        /// changes nothing. The result is true only when the tree was altered.
        /// </summary>
        public bool Write(WriteOperation jsonWriteOperation)
        {
            writeOperations.Add(jsonWriteOperation);

            return Write(JObject, jsonWriteOperation.PropertyPath, jsonWriteOperation.Value);
        }

        /// <summary>
        /// Applies operations without recording them, so HasChanges and WriteOperations stay as
        /// they were.
        /// </summary>
        public void Apply(IEnumerable<WriteOperation> writeOperations)
        {
            foreach (var writeItem in writeOperations)
            {
                Write(JObject, writeItem.PropertyPath, writeItem.Value);
            }
        }

        /// <summary>
        /// The one-argument constructor does not clone, so the operations are applied to jObject
        /// itself, and the returned state's JObject is that same instance.
        /// </summary>
        public static JObjectState CreateAndApply(JObject jObject, IEnumerable<WriteOperation> writeOperations)
        {
            var jsonState = new JObjectState(jObject);
            jsonState.Apply(writeOperations);
            return jsonState;
        }

        /// <summary>
        /// Returns the element count of the array-shaped object at the path. It returns 0 when the
        /// object is not array-shaped.
        /// </summary>
        public int ReadLength(IReadOnlyPropertyPath propertyPath)
        {
            var (currentToken, _) = SelectToken(propertyPath);

            int result = 0;
            if (Schema.IsArray(currentToken))
            {
                // The child count includes the marker property, so a marker plus three element
                // properties gives 4 - 1 = 3.
                result = currentToken.Count() - 1 /* substract $array */;
            }

            return result;
        }

        public bool HasChanges => writeOperations.Count > 0;

        /// <summary>
        /// Creates an empty container for a missing path item and attaches it under the item's
        /// name. For an Array item, the new object gets the array marker set to true. Returns null
        /// when the parent type is not Object or Array, or when the container is not a JObject.
        /// </summary>
        private JToken AddMissingToken(JToken containerToken, PathItem currentItem, SchemaPropertyType parentPathItemType)
        {
            JToken result = null;

            // in the schema we can have different structure of the document
            // when we get here means that a new node is about to be added
            // it can be a container, thus we must know how to create it
            if (parentPathItemType == SchemaPropertyType.Object || parentPathItemType == SchemaPropertyType.Array)
            {
                if (containerToken is JObject containerCasted)
                {
                    if (currentItem.Type == SchemaPropertyType.Object)
                    {
                        result = new JObject();
                    }
                    else if (currentItem.Type == SchemaPropertyType.Array)
                    {
                        result = new JObject();
                        result[Schema.ArrayPropertyName] = true;
                    }

                    containerCasted[currentItem.Name] = result;
                    // The new object is subscribed at once so later writes into it raise
                    // NotifyChanged.
                    SubscribeForChangeEventsRecursive(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses the action by value. RemoveItem deletes the property at the path, and
        /// NullableNull stores a JSON null. A plain null deletes the property unless the previous
        /// path item is an Array. Any other value walks the path, creating missing containers and
        /// setting the final value. Returns true when something was changed or created.
        /// </summary>
        private bool Write(JObject data, IReadOnlyPropertyPath propertyPath, object value)
        {
            bool changed = false;
            // value is special case when we want to remove an element
            if (value == SpecialValue.RemoveItem)
            {
                // containerToken is the direct parent of the found token, so removal is by the
                // property's name within that parent.
                var (currentToken, containerToken) = SelectToken(propertyPath);

                // property exist
                if (currentToken != null && containerToken is JObject containerCasted)
                {
                    changed = true;
                    containerCasted.Remove(((JProperty)currentToken.Parent).Name);
                }
            }
            else if (value == SpecialValue.NullableNull)
            {
                // SpecialValue.NullableNull cannot be assigned to JValue; the property gets a null
                // JValue instead, which raises the JObject's change event like the value branch.
                if (SelectToken(propertyPath).currentToken is JValue current && current.Parent is JProperty property)
                {
                    property.Value = JValue.CreateNull();
                    changed = true;
                }
            }
            else if (value == null && IsParentArray(propertyPath, propertyPath.Count - 1) == false)
            {
                // if the value is null - when removing an item from the list, the Path[Count - 1].Type is Array and the value is null, but we don't want to remove it
                var current = SelectToken(propertyPath).currentToken;
                // Only a token held by a JProperty is removed; a missing path leaves changed
                // false.
                if (current?.Parent is JProperty)
                {
                    // value is null we need to remove it
                    changed = true;
                    current.Parent.Remove();
                }
            }
            else
            {
                JToken containerToken = data;
                JToken currentToken = null;

                PathItem prevItem = null;

                for (int i = 0; i < propertyPath.Count; i++)
                {
                    var currentItem = propertyPath[i];
                    // The first path item has no predecessor, so it is looked up as a property of
                    // the root object.
                    SchemaPropertyType parentType = prevItem?.Type ?? SchemaPropertyType.Object;
                    
                    // A token of the wrong shape comes back as null and is handled as missing
                    // below, so it is overwritten rather than descended into.
                    currentToken = ReadJToken(containerToken, currentItem, parentType);

                    // expected property
                    if (currentToken != null && currentItem.Type == SchemaPropertyType.Value)
                    {
                        // replace property value
                        if (currentToken.Parent is JProperty currentTokenCasted)
                        {
                            // changed is set even when the new value equals the old one.
                            currentTokenCasted.Value = new JValue(value);
                            changed = true;
                        }
                    }
                    else if (currentToken == null)
                    {
                        // Example: writing 5 to a(Object)/b(Value) on an empty root creates {}
                        // under a, then creates b, giving {"a":{"b":5}} and true.
                        changed = true;
                        if (currentItem.Type == SchemaPropertyType.Value)
                        {
                            // last path item, create value
                            currentToken = new JValue(value);
                            if (parentType == SchemaPropertyType.Object || parentType == SchemaPropertyType.Array)
                            {
                                ((JObject)containerToken)[currentItem.Name] = currentToken;
                            }
                        }
                        else
                        {
                            currentToken = AddMissingToken(containerToken, currentItem, parentType);
                        }
                    }

                    // The found or created token becomes the container for the next item; an
                    // existing container of the right shape is simply descended into.
                    prevItem = currentItem;
                    containerToken = currentToken;
                }
            }

            return changed;
        }

        /// <summary>
        /// Walks the path from the root and returns the final token with its direct parent. On the
        /// last item the container is not advanced, so it stays the parent. When an item is missing
        /// the walk stops and returns null with the deepest container reached. Example: for a/b/c
        /// with b missing, the result is (null, the object at a).
        /// </summary>
        private (JToken currentToken, JToken containerToken) SelectToken(IReadOnlyPropertyPath propertyPath)
        {
            JToken containerToken = JObject;
            JToken currentToken = null;

            PathItem prevItem = null;

            for (int i = 0; i < propertyPath.Count; i++)
            {
                var currentItem = propertyPath[i];
                SchemaPropertyType parentType = prevItem?.Type ?? SchemaPropertyType.Object;

                currentToken = ReadJToken(containerToken, currentItem, parentType);

                if (currentToken == null)
                {
                    break;
                }

                if (i < propertyPath.Count - 1)
                {
                    containerToken = currentToken;
                }

                prevItem = currentItem;
            }

            return (currentToken, containerToken);
        }

        /// <summary>
        /// True when the item before index has type Array; index 0 has no predecessor and gives
        /// false.
        /// </summary>
        private bool IsParentArray(IReadOnlyPropertyPath propertyPath, int index)
        {
            bool result = false;
            if (index > 0 && propertyPath[index - 1].Type == SchemaPropertyType.Array)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Gets the property name of the element at index within the array at the path, skipping
        /// the marker property. Returns false when the path does not lead to an array-shaped
        /// object. Throws when index is at or past the element count.
        /// </summary>
        public bool ReadUid(IReadOnlyPropertyPath propertyPath, int index, out string uid)
        {
            bool result = false;
            uid = null;

            var (currentToken, _) = SelectToken(propertyPath);

            if (currentToken is object && Schema.IsArray(currentToken))
            {
                if (currentToken is JObject currentTokenCasted)
                {
                    if (index < currentTokenCasted.Count - 1 /* substract $array */)
                    {
                        result = true;
                        // Index maps to a uid by the order of the properties in the object.
                        uid = currentTokenCasted.Properties().Where(p => p.Name != Schema.ArrayPropertyName).ElementAt(index)?.Name;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Succeeds only when the path ends at a JValue. A JSON null there gives true with a null
        /// value, while a container or a missing path gives false.
        /// </summary>
        public bool Read(IReadOnlyPropertyPath propertyPath, out object value)
        {
            bool result = false;
            value = null;

            var (currentToken, _) = SelectToken(propertyPath);

            if (currentToken is JValue currentTokenCasted)
            {
                result = true;
                value = currentTokenCasted.Value;
            }

            return result;
        }

        /// <summary>
        /// Looks the item up by name only when the container type is Object or Array, since both
        /// are stored as JObjects. A token whose shape does not match the item's expected type is
        /// returned as null.
        /// </summary>
        private JToken ReadJToken(
            JToken containerToken,
            PathItem property,
            SchemaPropertyType containerTokenType)
        {
            JToken result = null;

            if (containerTokenType == SchemaPropertyType.Object || containerTokenType == SchemaPropertyType.Array)
            {
                if (containerToken is JObject containerTokenCasted)
                {
                    result = containerTokenCasted[property.Name];
                }
            }

            if (result is object && IsExpectedSchemaType(property, result, containerToken, containerTokenType) == false)
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// An Object item needs a JObject, a Value item needs any JValue, and an Array item needs
        /// an object that Schema.IsArray accepts. Any other item type is accepted as found.
        /// </summary>
        private bool IsExpectedSchemaType(PathItem property,
            JToken current,
            JToken containerToken,
            SchemaPropertyType containerTokenType)
        {
            bool result = true;

            if (property.Type == SchemaPropertyType.Object)
            {
                if (current.Type != JTokenType.Object)
                {
                    result = false;
                }
            }
            else if (property.Type == SchemaPropertyType.Value)
            {
                if (current is JValue == false)
                {
                    result = false;
                }
            }
            else if (property.Type == SchemaPropertyType.Array)
            {
                if (Schema.IsArray(current) == false)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds operations that, when applied to jsonState, remove each property it has and
        /// otherJsonState lacks, descending into objects present in both.
        /// </summary>
        public static IEnumerable<WriteOperation> GetWriteOperationForRemovedProperties(
            JObjectState jsonState,
            JObjectState otherJsonState)
        {
            var result = new List<WriteOperation>();
            GenerateWriteOperationsForRemovedProperties(jsonState.JObject, otherJsonState.JObject, result);

            return result;
        }

        public void Combine(JObjectState otherJsonState)
        {
            // MergeArrayHandling only governs JArray values. Array-shaped objects are JObjects, so
            // they are merged property by property like any other object.
            JObject.Merge(otherJsonState.JObject, mergeSettings);
            // Merge can bring in new nested objects, so the whole tree is subscribed again.
            SubscribeForChangeEventsRecursive(JObject);
        }

        public void RemoveAllWriteOperations()
        {
            writeOperations.Clear();
        }

        private static void GenerateWriteOperationsForRemovedProperties(
            JObject memory,
            JObject file,
            IList<WriteOperation> jsonWriteOperations)
        {
            foreach (var item in memory.OfType<JProperty>())
            {
                if (!file.ContainsKey(item.Name))
                {
                    // The path item type follows the value. An object with the array marker is
                    // Array, any other object is Object, and anything else is Value.
                    SchemaPropertyType type = SchemaPropertyType.Value;
                    if (item.Value.Type == JTokenType.Object)
                    {
                        type = Schema.IsArray(item.Value)
                            ? SchemaPropertyType.Array
                            : SchemaPropertyType.Object;
                    }

                    object value = null;
                    // RemoveItem makes Write delete the element through its first branch, whatever
                    // the parent's path type. A null value goes to Write's null branch instead,
                    // which stores a JSON null rather than removing when the previous path item is
                    // an Array.
                    if (Schema.IsArray(item.Parent))
                    {
                        // if the parent is an array, we don't want to remove it, but the object itself
                        value = SpecialValue.RemoveItem;
                    }

                    jsonWriteOperations.Add(new WriteOperation(item.Parent.GeneratePropertyPath(new PathItem(item.Name, type)), value));
                }
                else
                {
                    // The comparison goes one level deeper only when both sides hold objects. A
                    // property present on both sides with different values yields no operation.
                    if (item.Value is JObject itemValue && file[item.Name] is JObject fileValue)
                    {
                        GenerateWriteOperationsForRemovedProperties(itemValue, fileValue, jsonWriteOperations);
                    }
                }
            }
        }

        private void RemoveRecursive(JObject jobject)
        {
            foreach (var item in jobject.OfType<JProperty>().ToArray())
            {
                if (item.Value is JObject nestedValue)
                {
                    RemoveRecursive(nestedValue);
                }

                item.Remove();
            }
            jobject.Parent.Remove();
        }

        /// <summary>
        /// Visits the token and every JObject nested through properties, depth first. JArray values
        /// and their contents are not visited.
        /// </summary>
        private void ForEachJObjectRecursive(JToken jToken, Action<JObject> action)
        {
            if (raiseChangeEvents)
            {
                if (jToken is JObject jo)
                {
                    action(jo);

                    foreach (var item in jo.OfType<JProperty>())
                    {
                        ForEachJObjectRecursive(item.Value, action);
                    }
                }
            }
        }

        private void UnsubscribeForChangeEventsRecursive(JToken jToken)
        {
            ForEachJObjectRecursive(jToken, jObject =>
            {
                UnsubscribeForChangeEvents(jObject);
            });
        }

        private void SubscribeForChangeEventsRecursive(JToken jToken)
        {
            ForEachJObjectRecursive(jToken, jObject =>
            {
                // Detaching first keeps a handler from being attached twice when an object is
                // visited again, as happens after Combine.
                UnsubscribeForChangeEvents(jObject);
                SubscribeForChangeEvents(jObject);
            });
        }

        private void UnsubscribeForChangeEvents(JObject jObject)
        {
            jObject.CollectionChanged -= State_CollectionChanged;
        }

        private void SubscribeForChangeEvents(JObject jObject)
        {
            jObject.CollectionChanged += State_CollectionChanged;
        }

        private void State_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            /*
             *  RaisePropertyChangeForAllDescendants this calls works for:
             *  - change an item (the change is handled by PropertyChanged)
             *  - add a new item to the collection (CollectionChanged is raised with NotifyCollectionChangedAction.Add)
             *  - replace an item from the collection (CollectionChanged is raised with NotifyCollectionChangedAction.Replace)
            */

            var container = sender as JToken;
            // Names for the changed item and its descendants are added to the front of this list
            // and removed again as the walk returns.
            var path = container.GenerateStringPath(null);

            if (container != null)
            {
                var isArray = Schema.IsArray(container);
                // On a plain object, Add and Remove report every leaf of the added or removed
                // properties. Replace reports the leaves of the old items, and Reset reports the
                // leaves of the current children. Only Remove skips array-shaped nested objects.
                if (!isArray)
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        foreach (JToken newItem in e.NewItems.OfType<JToken>())
                        {
                            RaisePropertyChangeForAllDescendants(path, newItem, true);
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Replace)
                    {
                        foreach (JToken oldItem in e.OldItems.OfType<JToken>())
                        {
                            RaisePropertyChangeForAllDescendants(path, oldItem, false);
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        foreach (JToken oldItem in e.OldItems.OfType<JToken>())
                        {
                            RaisePropertyChangeForAllDescendants(path, oldItem, true);
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        // no need to call PropertyChanged, when the new items are added, this event is raised with Add
                        foreach (JToken item in container.Children())
                        {
                            RaisePropertyChangeForAllDescendants(path, item, false);
                        }
                    }
                }
                else
                {
                    //NOTIFY THAT A NEW ARRAY WAS ADDED OR REMOVED
                    path.AddFirst(Schema.CollectionChangedPathItem);
                    // The Stack constructor pushes the list from first to last, so the last list
                    // entry ends on top and the name added by AddFirst pops last.
                    var propertyPath = new Stack<string>(path);

                    // On an array-shaped object, one event is raised per added or removed element
                    // property, each with the same stack instance. Replace and Reset raise nothing
                    // here.
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        foreach (JProperty newItem in e.NewItems.OfType<JProperty>())
                        {
                            NotifyChanged?.Invoke(this, new NotifyChangedEventArgs(propertyPath, NotifyItemCollectionChangedAction.Add));
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        foreach (JProperty oldItem in e.OldItems.OfType<JProperty>())
                        {
                            NotifyChanged?.Invoke(this, new NotifyChangedEventArgs(propertyPath, NotifyItemCollectionChangedAction.Remove));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises NotifyChanged for the given token and every leaf value beneath it, extending
        /// basePath with each property name on the way down. Each name is removed after its
        /// subtree, so basePath is unchanged on return. Example: an added property b holding
        /// {"c":1,"d":2} raises one event whose names include b and c, and one with b and d.
        /// </summary>
        private void RaisePropertyChangeForAllDescendants(LinkedList<string> basePath, JToken jToken, bool remove)
        {
            if (jToken is JValue jvalue)
            {
                // A JValue reached here is a property's value, and that property's name completes
                // the path.
                basePath.AddFirst(((JProperty)jvalue.Parent).Name);
                NotifyChanged?.Invoke(this, new NotifyChangedEventArgs(new Stack<string>(basePath)));
                basePath.RemoveFirst();
            }
            else if (jToken is JProperty jProp)
            {
                basePath.AddFirst(jProp.Name);

                if (jProp.Value is JObject jo)
                {
                    // when an item is removed from the array, the properties are being iterated with reverse order
                    // in this case, when the array is entirely removed, there is no need to call PropertyChanged
                    // to stop the exceptions from happening, we need to skip other array from RaisePropertyChangeForAllDescendants such as
                    // MESSAGES[0].HEADERS but only for remove operation. but for add/replace operation, we want to continue iterating
                    if (!remove || !Schema.IsArray(jo))
                    {
                        foreach (var item in jo.Children().OfType<JProperty>())
                        {
                            RaisePropertyChangeForAllDescendants(basePath, item, remove);
                        }
                    }
                }
                else
                {
                    // A property whose value is not an object, such as a JValue or a JArray, is
                    // reported as a single leaf.
                    NotifyChanged?.Invoke(this, new NotifyChangedEventArgs(new Stack<string>(basePath)));
                }

                basePath.RemoveFirst();
            }
        }

        /// <summary>
        /// Builds the path from the sender and the changed property name, and raises NotifyChanged
        /// unless the sender is array-shaped.
        /// </summary>
        private void State_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var jTokenSender = (JToken)sender;
            var basePropertyPath = jTokenSender.GenerateStringPath(e.PropertyName);
            if (!Schema.IsArray(jTokenSender))
            {
                NotifyChanged?.Invoke(this, new NotifyChangedEventArgs(new Stack<string>(basePropertyPath)));
            }
        }
    }
}
