/*
 * Hands out small numeric IDs for arbitrary objects without keeping those objects alive. Each new
 * object gets the next counter value and is recorded twice through weak references: by identity
 * hash for object-to-ID lookup, and by ID for ID-to-object lookup. Entries whose objects have been
 * collected are pruned lazily when a lookup touches their hash bucket. Once the 32-bit counter
 * wraps, no new objects are accepted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Wraps a UInt32 so IDs can round-trip as decimal strings through ToString and Parse; Parse
    /// throws on text that is not a valid UInt32.
    /// </summary>
    struct ObjectID
    {
        public ObjectID(UInt32 id)
        {
            Value = id;
        }

        UInt32 Value
        {
            get; set;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static ObjectID Parse(string s)
        { 
            return new ObjectID(UInt32.Parse(s)); 
        }


        /// <summary>
        /// Returns a new value one higher. At UInt32.MaxValue it wraps to 0 in an unchecked
        /// context, which GetId detects by comparing the old and new values.
        /// </summary>
        public static ObjectID operator ++(ObjectID a)
        {
           return new ObjectID(a.Value + 1);
        }

        public static bool operator <(ObjectID a, ObjectID b)
        {
            return a.Value < b.Value;
        }

        public static bool operator >(ObjectID a, ObjectID b)
        {
            return a.Value > b.Value;
        }
    }

    class WeakRefObjectIDGenerator
    {
        private ObjectID _nextId = new ObjectID(0);
        /// <summary>
        /// The ID-to-object map holds its own WeakReference, separate from the one stored in the
        /// hash bucket.
        /// </summary>
        private Dictionary<ObjectID, WeakReference<object>> _idToObject  = new Dictionary<ObjectID, WeakReference<object>>();
        /// <summary>
        /// Buckets are keyed by RuntimeHelpers.GetHashCode, which ignores any overridden
        /// GetHashCode, so distinct objects that share a hash are told apart by reference.
        /// </summary>
        private Dictionary<int, List<ObjectInfo>> _hashToObjects         = new Dictionary<int, List<ObjectInfo>>();
        /// <summary>
        /// Set once the counter has wrapped; from then on only already known objects get IDs.
        /// </summary>
        private bool _idsWrappedAround;

        // Get a unique ID based on obj hash and reference without doing any string allocation.
        // Every time GetId is called for the same obj, the same ID is returned, until the obj will get collected.
        public bool GetId(object obj, out ObjectID outId, out bool firstTime)
        {
            firstTime = false;
            outId = new ObjectID(0);
            if (obj == null)
            {
                return false;
            }

            ObjectInfo info = FindObjectInfo(obj);
            // Known objects still return their existing ID after the wrap.
            if (_idsWrappedAround && info == null)
            {
                Logger.DTError("WeakRefObjectIDGenerator.GetId - id generation wrapped around max value already! Can't add new objects.");
                return false;
            }
            
            if (info == null)
            {
                firstTime = true;
                // Post-increment: outId takes the current value and _nextId moves one up, so the
                // first object gets 0 and _nextId becomes 1.
                outId = _nextId++;
                // outId was MaxValue and the counter is now 0. This last ID is still issued, but
                // later new objects are refused.
                if (_nextId < outId)
                {
                    Logger.DTError("WeakRefObjectIDGenerator.GetId - id generation wrapped around max value!" +
                        "This is a limitation of the current system - we only support " + outId.ToString() + " unique object instances in the same .NET app.");
                    _idsWrappedAround = true;
                }

                AddObject(obj, outId);
            }
            else
            {
                outId = info.Id;
            }

            return true;
        }

        public bool ContainsId(ObjectID id)
        {
            return _idToObject.ContainsKey(id);
        }

        /// <summary>
        /// Returns null for an unknown ID or for one whose object has been collected. An ID leaves
        /// the map only when a later FindObjectInfo on the same hash prunes it.
        /// </summary>
        public object GetObjectFromId(ObjectID id)
        {
            if (_idToObject.ContainsKey(id) && _idToObject[id].TryGetTarget(out object targetObj))
            {
                if (targetObj != null)
                {
                    return targetObj;
                }
            }

            // Not found.
            return null;
        }

        #region private methods

        private class ObjectInfo
        {
            public WeakReference<object> ObjRef
            {
                get; set;
            }

            public ObjectID Id
            {
                get; set;
            }
        }

        private ObjectInfo FindObjectInfo(object targetObj)
        {
            int hash = RuntimeHelpers.GetHashCode(targetObj);
            if (!_hashToObjects.ContainsKey(hash))
            {
                return null;
            }

            ObjectInfo foundObj = null;
            List<ObjectInfo> knownObjToRemove = new List<ObjectInfo>();
            foreach (var info in _hashToObjects[hash])
            {
                if (!info.ObjRef.TryGetTarget(out object obj))
                {
                    knownObjToRemove.Add(info);
                    continue;
                }

                // This is a reference comparison on object, so equal but distinct objects get
                // separate IDs.
                if (targetObj == obj)
                {
                    foundObj = info;
                    break;
                }
            }

            // We're also doing some cleanup (once per hash) while doing this lookup.
            foreach (var oldObjInfo in knownObjToRemove)
            {
                // Dead entries are removed from both maps. Their IDs are not handed out again,
                // because the counter only moves forward.
                Logger.DTInfo($"WeakRefObjectIDGenerator cleaning up object id={oldObjInfo.Id} because it is no longer valid.");
                _idToObject.Remove(oldObjInfo.Id);
                _hashToObjects[hash].Remove(oldObjInfo);
            }

            return foundObj;
        }

        /// <summary>
        /// Assumes obj has no live entry; GetId calls it only after FindObjectInfo has returned
        /// null.
        /// </summary>
        private void AddObject(object obj, ObjectID id)
        {
            Logger.DTInfo($"WeakRefObjectIDGenerator adding object id={id}.");
            var info = new ObjectInfo() { Id = id, ObjRef = new WeakReference<object>(obj) };

            // Add by hash in order to make Obj -> ID lookup quick.
            int hash = RuntimeHelpers.GetHashCode(obj);
            if (_hashToObjects.ContainsKey(hash))
            {
                _hashToObjects[hash].Add(info);
            }
            else
            {
                _hashToObjects.Add(hash, new List<ObjectInfo>() { info });
            }


            // Add by id in order to make ID -> Obj lookup quick.
            _idToObject.Add(id, new WeakReference<object>(obj));
            return;
        }
        #endregion
    }
}
