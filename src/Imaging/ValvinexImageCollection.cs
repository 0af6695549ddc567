/*
 * Wraps DictionaryBase with typed accessors so images can be stored and fetched by name without
 * casting. Add and Remove discard any exception, so a duplicate key or a rejected type leaves the
 * collection unchanged without notice. The indexer setter lets the hook exceptions propagate. The
 * indexer getter yields null for an absent key, as the underlying Hashtable does.
 */
using System;
using System.Collections;


namespace Valvinex.Imaging
{
    /// <summary>
    /// Keyed store of ValvinexImage objects by string name; the On* hooks reject any other key or
    /// value type at insert, set and remove time.
    /// </summary>
    public class ValvinexImageCollection :  DictionaryBase
    {
        public ValvinexImageCollection()
        {
        }

        public ValvinexImage this[string key]
        {
            get
            {
                return(ValvinexImage)Dictionary[key];
            }
            set
            {
                Dictionary[key] = value;
            }
        }

        /// <summary>
        /// Views of the underlying keys and values, typed as ICollection.
        /// </summary>
        public ICollection Keys
        {
            get{return (Dictionary.Keys);}
        }

        public ICollection Values
        {
            get{return (Dictionary.Values);}
        }

        /// <summary>
        /// A duplicate key throws inside Dictionary.Add and is swallowed here, so the first image
        /// stored under a name is kept.
        /// </summary>
        public void Add(string key, ValvinexImage value)
        {
            try
            {
                Dictionary.Add (key,value);
            }
            catch (Exception)
            {
            }
        }

        public bool Contains(string key)
        {
            return Dictionary.Contains(key);
        }

        /// <summary>
        /// Removing an absent key leaves the collection unchanged.
        /// </summary>
        public void Remove(string key)
        {
            try
            {
                Dictionary.Remove(key);
            }
            catch (Exception)
            {
            }
        }
        
        protected override void OnInsert(Object key, Object value)
        {
            // The type check is exact, so a subclass of ValvinexImage is rejected by these hooks
            // rather than accepted.
            if (key.GetType() != System.Type.GetType("System.String"))
            {
                throw new ArgumentException ("key must be of type String.","key");
            }
            if (value.GetType()!= System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
            {
                throw new ArgumentException ("value must be of type ValvinexImage.","value");
            }
        }

        /// <summary>
        /// Only the key is checked on removal; the stored value was checked when it went in.
        /// </summary>
        protected override void OnRemove(Object key, Object value)
        {
            if (key.GetType() != System.Type.GetType("System.String"))
            {
                throw new ArgumentException ("key must be of type String.","key");
            }
        }

        protected override void OnSet(Object key, Object oldValue, Object newValue)
        {
            if (key.GetType() != System.Type.GetType("System.String"))
            {
                throw new ArgumentException ("key must be of type String.","key");
            }
            if (newValue.GetType()!= System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
            {
                throw new ArgumentException ("newValue must be of type ValvinexImage.","newValue");
            }
        }

        /// <summary>
        /// DictionaryBase calls this on add, set and remove as well, so these checks repeat the
        /// ones in OnInsert and OnSet.
        /// </summary>
        protected override void OnValidate(Object key, Object value)
        {            
            if (key.GetType() != System.Type.GetType("System.String"))
            {
                throw new ArgumentException ("key must be of type String.","key");
            }
            if (value.GetType()!= System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
            {
                throw new ArgumentException ("value must be of type ValvinexImage.","value");
            }
        }
        
        

    }

}
