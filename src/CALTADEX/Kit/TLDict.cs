using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;
using CALTADEX.f;

namespace CALTADEX.Kit
{
    //  this is a base impl of DynamicObject that doesn't need to know about property names at compile time.
    public class TLDict : DynamicObject, INotifyPropertyChanged
    {
        /// <summary>
        /// This is the backing store for both the typed accessors and the dynamic members; keys are
        /// case-sensitive.
        /// </summary>
        private Dictionary<String, object> _goddamnItems = new Dictionary<string, object>();
        /// <summary>
        /// Runs before the value is stored, with the new value, so the old value can still be read
        /// through get during the callback.
        /// </summary>
        public Action<String, object> willChange;

        public TLDict() { }
        public override string ToString()
        {
            return $"{base.ToString()} {GetHashCode()}";
        }

        /// <summary>
        /// A TLDict source has its entries copied; any other object has its public readable
        /// properties copied. Later sources overwrite earlier ones on key clashes, and each copy
        /// raises set notifications.
        /// </summary>
        public TLDict(params Object[] srcobjs)
        {
            foreach (var obj in srcobjs)
            {
                if (obj is TLDict)
                    foreach (var key in ((TLDict)obj).keys)
                        this[key] = ((TLDict)obj)[key];
                else
                    foreach (var prop in obj.GetType().GetProperties())
                        this[prop.Name] = prop.GetValue(obj, null);
            }
        }

        public TLDict(IEnumerable<Tuple<String,object>> vals)
        {
            foreach (var tup in vals)
                this[tup.Item1] = tup.Item2;
        }

        public TLDict(IEnumerable<KeyValuePair<String,object>> vals)
        {
            foreach (var kvp in vals)
                this[kvp.Key] = kvp.Value;

        }
        public TLDict(IEnumerable<KeyValuePair<String, string>> vals)
        {
            foreach (var kvp in vals)
                this[kvp.Key] = kvp.Value;

        }

        #region Property Support
        public IEnumerable<String> keys { get { return _goddamnItems.Keys; } }

        public event PropertyChangedEventHandler PropertyChanged;
        public void emit(String p)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        public void emit(params String[] props)
        {
            if (PropertyChanged != null)
                foreach (var p in props)
                    PropertyChanged(this, new PropertyChangedEventArgs(p));
        }
        #endregion

        // if we were less lazy, some kind of dictionary wrapper would probably be better, that prevents accessing the dynamic object parent too.
        public IDictionary<String, Object> values { get { return _goddamnItems; } }
        public int count { get { return _goddamnItems.Count; } }

        public T objectForKey<T>(string name) where T : class
        {
            var tmp = get(name);
            if (tmp == null)
                return null;
            // A missing key or a null value gives null; a value of the wrong type throws
            // InvalidCastException rather than returning null.
            return (T)tmp;
        }

        public T? valueForKey<T>(string name) where T : struct
        {
            var tmp = get(name);
            if (tmp == null)
                return null;
            return (T)tmp;
        }

        // no way to make ?? work for these two. If c# ever supports getting structs of different generic types _as_ one of them, maybe.
        public T valueOrDefault<T>(String key, T def) where T : struct
        {
            // A key that is present but holds null throws during unboxing; only an absent key
            // gives def.
            if (contains(key))
                return (T)get(key);
            return def;
        }

        protected bool ContainsKey(String key) { return _goddamnItems.ContainsKey(key); }
        protected Object get(String key) { return _goddamnItems.ContainsKey(key) ? _goddamnItems[key] : null; }

        protected void set(String key, Object val)
        {
            willChange?.Invoke(key, val);
            _goddamnItems[key] = val;
            // "Item[]" is what WPF's [key] bindings listen for.
            emit(key, "Item[]");
        }

        /// <summary>
        /// This skips both willChange and PropertyChanged, so bound views do not update.
        /// </summary>
        public void set_quietly(String key, Object newValue)
        {
            _goddamnItems[key] = newValue;
        }

        // shims just to put get/set in front of the inner name (for readability, mainly)
        public dynamic this[String key] { get { return get(key); } set { set(key, value); } }
        /// <summary>
        /// Removing a key raises no notification. A missing key does nothing.
        /// </summary>
        public void remove(String key) { if (_goddamnItems.ContainsKey(key)) _goddamnItems.Remove(key); }

        // DynamicObject implementation
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // An unknown member reads as null instead of raising a binder error, so misspelled
            // dynamic names fail silently.
            if (_goddamnItems.ContainsKey(binder.Name))
                result = _goddamnItems[binder.Name];
            else
                result = null;
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            set(binder.Name, value);
            return true;
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            // Only string indexes are applied. With several indexes, each one is set to the same
            // value.
            foreach (var index in indexes)
                if (index is String)
                    set((String)index, value);

            return true;
        }

        public bool contains(String key) { return _goddamnItems.ContainsKey(key); }
        
        // key & type match
        public bool contains<T>(String key) { return _goddamnItems.ContainsKey(key) && _goddamnItems[key] is T; }

        // allocates empty subobjects, if they're missing. if they're present, but not a TLDict, returns null.
        public TLDict sub(String key)
        {
            // A missing key is created and notifications are raised. An existing non-TLDict value
            // gives null and is left unchanged.
            if (!ContainsKey(key))
                this[key] = new TLDict();
            return this[key] as TLDict;
        }

        // makes a new T and applies the matching values of this dict to its public settable properties.
        internal T make<T>() where T : new()
        {
            var rv = new T();
            // rv is boxed once so SetValue changes the same object when T is a struct; otherwise
            // the changes would go to throwaway copies.
            Object rvo = rv;  // sigh.
            // Only public settable properties with a matching key are assigned. A value of the
            // wrong type makes SetValue throw ArgumentException.
            foreach (var prop in rv.GetType().GetProperties())
                if (prop.SetMethod != null && prop.SetMethod.IsPublic && contains(prop.Name))
                    prop.SetValue(rvo, get(prop.Name));
            return (T)rvo;
        }


    }
}
