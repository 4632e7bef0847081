// Stand-in for the vendor's ECUConfiguratorLib COM library. A protocol holds the text it was
// loaded from; the protocol texts here are placeholders, so it has no parameter groups, and its
// script host reads plain numbers only.
using System.Collections.Generic;
using System.Globalization;

namespace ECUConfiguratorLib
{
    public interface IProtocol
    {
        string Name { get; }
        object Parameters { get; }
        object Script { get; }
    }

    public interface IParameters
    {
        object GroupsList { get; }
    }

    public interface IExchangeGroupsList
    {
        object GetGroupByName(string name);
    }

    public interface IExchangeGroup
    {
        object UnitsList { get; }
    }

    public interface IExchangeUnitsList
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IExchangeUnit
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IScript
    {
        object ScriptHost { get; }
    }

    public interface IResponseParameter
    {
        int tag { get; set; }
        bool Listened { get; }
        string Abbreviation { get; }
        void AddListener(object listener);
        void RemoveListener(object listener);
    }

    public delegate void _IResponseParameterEvents_OnChangeValueEventHandler(IResponseParameter parameter, string value);

    public interface _IResponseParameterEvents_Event
    {
        event _IResponseParameterEvents_OnChangeValueEventHandler OnChangeValue;
    }

    public class CoResponseParameter : IResponseParameter, _IResponseParameterEvents_Event
    {
        private readonly List<object> listeners = new List<object>();

        public event _IResponseParameterEvents_OnChangeValueEventHandler OnChangeValue;

        public int tag { get; set; }

        public string Abbreviation { get; private set; }

        public bool Listened
        {
            get { return listeners.Count > 0; }
        }

        public void AddListener(object listener)
        {
            listeners.Add(listener);
        }

        public void RemoveListener(object listener)
        {
            listeners.Remove(listener);
        }
    }

    public class CoProtocol : IProtocol, IParameters, IExchangeGroupsList, IScript, ScriptAPILib.IScriptHost
    {
        public CoProtocol(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; private set; }

        public string Text { get; private set; }

        public object Parameters
        {
            get { return this; }
        }

        public object GroupsList
        {
            get { return this; }
        }

        public object Script
        {
            get { return this; }
        }

        public object ScriptHost
        {
            get { return this; }
        }

        public object GetGroupByName(string name)
        {
            return null;
        }

        public object Evaluate(string expression, double defaultValue)
        {
            double value;
            return double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
