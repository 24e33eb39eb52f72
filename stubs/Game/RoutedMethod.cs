// The game's plain stand-in: RoutedMethod, a registered RPC handler (the delegate and the types of its arguments),
// invoked with the arguments converted to those types the way they come out of a package.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class RoutedMethod
{
    public Delegate m_action;
    public Type[] m_argumentTypes;

    public RoutedMethod(Delegate action)
    {
        m_action = action;
        ParameterInfo[] parameters = action.Method.GetParameters();
        List<Type> types = new List<Type>();
        for (int i = 1; i < parameters.Length; i++)
        {
            types.Add(parameters[i].ParameterType);
        }
        m_argumentTypes = types.ToArray();
    }

    public void Invoke(object first, object[] parameters)
    {
        object[] arguments = new object[m_argumentTypes.Length + 1];
        arguments[0] = first;
        for (int i = 0; i < m_argumentTypes.Length; i++)
        {
            object value = parameters != null && i < parameters.Length ? parameters[i] : null;
            arguments[i + 1] = Convert(value, m_argumentTypes[i]);
        }
        m_action.DynamicInvoke(arguments);
    }

    public static object Convert(object value, Type type)
    {
        if (value is ZPackage package)
        {
            return new ZPackage(package.GetArray());
        }
        if (value == null)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
        if (type.IsInstanceOfType(value))
        {
            return value;
        }
        if (type.IsEnum)
        {
            return Enum.ToObject(type, value);
        }
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
        {
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
        return value;
    }
}
