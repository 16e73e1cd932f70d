// Stand-in for the Unity engine (UnityEngine.UIElements): Q/Query by type, name and class over the element tree (the root included, depth first). Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, cls;
        readonly List<Func<T, bool>> where;

        internal UQueryBuilder(VisualElement root, string name, string cls, List<Func<T, bool>> where = null)
        {
            this.root = root; this.name = name; this.cls = cls; this.where = where;
        }

        public UQueryBuilder<T> Where(Func<T, bool> pred) => new UQueryBuilder<T>(root, name, cls, new List<Func<T, bool>>(where ?? new List<Func<T, bool>>()) { pred });

        public List<T> ToList() { var l = new List<T>(); if (root != null) Walk(root, l); return l; }
        public void ForEach(Action<T> act) { foreach (var e in ToList()) act(e); }
        public T First() { var l = ToList(); return l.Count > 0 ? l[0] : null; }
        public T Last() { var l = ToList(); return l.Count > 0 ? l[l.Count - 1] : null; }

        void Walk(VisualElement e, List<T> l)
        {
            if (e is T t && (name == null || e.name == name) && (cls == null || e.ClassListContains(cls)) && Pass(t)) l.Add(t);
            foreach (var k in e.kids) Walk(k, l);
        }

        bool Pass(T t)
        {
            if (where != null) foreach (var w in where) if (!w(t)) return false;
            return true;
        }
    }

    public static partial class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(e, name, className);
    }
}
