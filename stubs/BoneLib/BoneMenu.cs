// Stand-in for BoneLib's menu: pages with float and bool rows that a user steps or toggles, calling each row's action.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; }
        public Color Color { get; }
        protected Element(string name, Color color) { Name = name; Color = color; }
    }

    public class Page : Element
    {
        // The menu's top page; BoneLib starts each game with an empty one.
        public static Page Root { get; internal set; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        public Page(string name, Color color) : base(name, color) { }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        // Host side: the first row (or sub-page) of this page with that name and kind, or null.
        public T Find<T>(string name) where T : Element
        {
            foreach (Element e in Elements) if (e is T t && e.Name == name) return t;
            return null;
        }

        T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class FloatElement : Element
    {
        readonly Action<float> callback;
        public float Value { get; private set; }
        public float Step { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) : base(name, color)
        {
            Value = startValue; Step = increment; MinValue = minValue; MaxValue = maxValue;
            this.callback = callback;
        }

        // The user presses the row's step up or down: the value moves one step within its bounds.
        public void Increment() => Set(Value + Step);
        public void Decrement() => Set(Value - Step);

        void Set(float v)
        {
            Value = Mathf.Clamp(v, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }

    public class BoolElement : Element
    {
        readonly Action<bool> callback;
        public bool Value { get; private set; }

        public BoolElement(string name, Color color, bool startValue, Action<bool> callback) : base(name, color)
        {
            Value = startValue;
            this.callback = callback;
        }

        // The user toggles the row.
        public void Toggle()
        {
            Value = !Value;
            callback?.Invoke(Value);
        }
    }
}
