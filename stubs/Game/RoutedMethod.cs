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

    public object[] ReadArguments(ZPackage pkg)
    {
        object[] values = new object[m_argumentTypes.Length];
        for (int i = 0; i < m_argumentTypes.Length; i++)
        {
            values[i] = Read(pkg, m_argumentTypes[i]);
        }
        return values;
    }

    public static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(sbyte)) return pkg.ReadSByte();
        if (type == typeof(char)) return pkg.ReadChar();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(Vector2s)) return pkg.ReadVector2s();
        if (type == typeof(List<string>))
        {
            int count = pkg.ReadInt();
            List<string> list = new List<string>();
            for (int i = 0; i < count; i++)
            {
                list.Add(pkg.ReadString());
            }
            return list;
        }
        if (type.IsEnum)
        {
            return Enum.ToObject(type, pkg.ReadInt());
        }
        return type.IsValueType ? Activator.CreateInstance(type) : null;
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
