/*
 * Mutable holders for a value, or for a tag with one to four values. Their Copy methods duplicate
 * the holder but share any referenced values, and ToString joins the parts with commas.
 * TagAndReturn sets the tag on the same instance for chaining.
 */
namespace OBDEREN.Common.Utils
{
    /// <summary>
    /// Gives a value, even a value type, one shared holder that several users can read and update
    /// through the same reference.
    /// </summary>
    public class ObjectContainer<TObject>
    {
        public TObject Obj { get; set; }

        public ObjectContainer(TObject obj)
        {
            Obj = obj;
        }
    }

    public class ObjectContainer<TTag, TObject>
    {
        /// <summary>
        /// Neither constructor sets Typ, so it stays null unless assigned; Copy carries it over.
        /// </summary>
        public System.Type Typ { get; set; }
        public TTag Tag { get; set; }
        public TObject Obj { get; set; }

        public ObjectContainer<TTag, TObject> Copy()
        {
            // This is a shallow copy: a reference-type Tag or Obj is shared with the original, not
            // cloned.
            ObjectContainer<TTag, TObject> newTagObj
                = new ObjectContainer<TTag, TObject>
                {
                    Tag = Tag,
                    Obj = Obj,
                    Typ = Typ
                };
            return newTagObj;
        }

        public ObjectContainer()
        {
        }
        
        public ObjectContainer(TTag tag, TObject obj)
        {
            Tag = tag;
            Obj = obj;
        }

        public override string ToString()
        {
            // A null Tag or Obj formats as an empty string, so a container holding null and 5
            // prints ",5".
            return string.Format("{0},{1}", Tag, Obj);
        }
        public static explicit operator byte(ObjectContainer<TTag, TObject> d)
        {
                // A null container or a null Obj throws before any conversion happens. With Obj as
                // int 42 the result is 42. With 300, ChangeType overflows and no cast operator
                // exists, so the int itself comes back and the check below gives 0.
                object converted = ConvertExtension.TryConvertBestChoice(d.Obj, typeof (byte));
                if (converted is byte)
                    return (byte) converted;
            return default(byte);
        }

        public ObjectContainer<TTag, TObject> TagAndReturn(TTag tag)
        {
            // This changes this instance and returns it; it does not return a copy.
            Tag = tag;
            return this;
        }

        public ObjectContainer<TTag, TObject> TagAndReturn(TTag tag, TObject obj)
        {
            Tag = tag;
            Obj = obj;
            return this;
        }
    }

    public class ObjectContainerStr<TObject> : ObjectContainer<string, TObject>
    {
        public ObjectContainerStr(string tag, TObject obj) : base(tag, obj)
        {
        }

        public override string ToString()
        {
            // Only the value is shown, not the tag. A null Obj throws here.
            return Obj.ToString();
        }
    }

    /// <summary>
    /// The same pattern as the single-value container, with two values. Copy is shallow and there
    /// is no Typ property.
    /// </summary>
    public class ObjectContainer<TTag, TObject0, TObject1>
    {
        public TTag Tag { get; set; }
        public TObject0 Obj0 { get; set; }
        public TObject1 Obj1 { get; set; }

        public override string ToString()
        {
            return string.Format("{0},{1},{2}", Tag, Obj0, Obj1);
        }

        public ObjectContainer<TTag, TObject0, TObject1> Copy()
        {
            ObjectContainer<TTag, TObject0, TObject1> newTagObj = new ObjectContainer<TTag, TObject0, TObject1>
            {
                Tag = Tag,
                Obj0 = Obj0,
                Obj1 = Obj1,
            };
            return newTagObj;
        }

        public ObjectContainer()
        {
        }
        
        public ObjectContainer(TTag tag, TObject0 obj0, TObject1 obj1)
        {
            Tag = tag;
            Obj0 = obj0;
            Obj1 = obj1;
        }
    }

    /// <summary>
    /// The same pattern with three values.
    /// </summary>
    public class ObjectContainer<TTag, TObject0, TObject1, TObject2>
    {
        public TTag Tag { get; set; }
        public TObject0 Obj0 { get; set; }
        public TObject1 Obj1 { get; set; }
        public TObject2 Obj2 { get; set; }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}", Tag, Obj0, Obj1, Obj2);
        }

        public ObjectContainer<TTag, TObject0, TObject1, TObject2> Copy()
        {
            ObjectContainer<TTag, TObject0, TObject1, TObject2> newTagObj = new ObjectContainer<TTag, TObject0, TObject1, TObject2>
            {
                Tag = Tag,
                Obj0 = Obj0,
                Obj1 = Obj1,
                Obj2 = Obj2,
            };
            return newTagObj;
        }

        public ObjectContainer()
        {
        }
        
        public ObjectContainer(TTag tag, TObject0 obj0, TObject1 obj1, TObject2 obj2)
        {
            Tag = tag;
            Obj0 = obj0;
            Obj1 = obj1;
            Obj2 = obj2;
        }
    }

    /// <summary>
    /// The same pattern with four values.
    /// </summary>
    public class ObjectContainer<TTag, TObject0, TObject1, TObject2, TObject3>
    {
        public TTag Tag { get; set; }
        public TObject0 Obj0 { get; set; }
        public TObject1 Obj1 { get; set; }
        public TObject2 Obj2 { get; set; }
        public TObject3 Obj3 { get; set; }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3},{4}", Tag, Obj0, Obj1, Obj2, Obj3);
        }

        public ObjectContainer<TTag, TObject0, TObject1, TObject2, TObject3> Copy()
        {
            ObjectContainer<TTag, TObject0, TObject1, TObject2, TObject3> newTagObj = new ObjectContainer<TTag, TObject0, TObject1, TObject2, TObject3>
            {
                Tag = Tag,
                Obj0 = Obj0,
                Obj1 = Obj1,
                Obj2 = Obj2,
                Obj3 = Obj3,
            };
            return newTagObj;
        }

        public ObjectContainer()
        {
        }
        
        public ObjectContainer(TTag tag, TObject0 obj0, TObject1 obj1, TObject2 obj2, TObject3 obj3)
        {
            Tag = tag;
            Obj0 = obj0;
            Obj1 = obj1;
            Obj2 = obj2;
            Obj3 = obj3;
        }
    }
}
