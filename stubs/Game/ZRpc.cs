// The game's plain stand-in: ZRpc, a peer connection's RPC table. There is no other machine: Invoke (a send to the peer)
// is recorded in m_sent, and Receive runs the handler registered here as if the peer had sent the call.
using System;
using System.Collections.Generic;

public partial class ZRpc : IDisposable
{
    public ISocket m_socket;
    public Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    public List<string> m_invoked = new List<string>();
    public List<KeyValuePair<string, object[]>> m_sent = new List<KeyValuePair<string, object[]>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void Dispose()
    {
        m_functions.Clear();
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }

    public bool IsConnected()
    {
        return m_socket != null && m_socket.IsConnected();
    }

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => Add(name, f);

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    private void Add(string name, Delegate f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    /// <summary>
    /// Nothing is sent in this stub; the call is only recorded, whereas the game serializes the
    /// arguments and sends them over the socket.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        m_invoked.Add(method);
        m_sent.Add(new KeyValuePair<string, object[]>(method, parameters ?? Array.Empty<object>()));
    }

    public bool Receive(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethod routed))
        {
            return false;
        }
        routed.Invoke(this, parameters);
        return true;
    }

    // Writes the values it knows how to write; anything else travels as the object itself in a local call.
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int value: pkg.Write(value); break;
                case uint value: pkg.Write(value); break;
                case long value: pkg.Write(value); break;
                case ulong value: pkg.Write(value); break;
                case float value: pkg.Write(value); break;
                case double value: pkg.Write(value); break;
                case bool value: pkg.Write(value); break;
                case string value: pkg.Write(value); break;
                case byte value: pkg.Write(value); break;
                case sbyte value: pkg.Write(value); break;
                case char value: pkg.Write(value); break;
                case short value: pkg.Write(value); break;
                case ushort value: pkg.Write(value); break;
                case byte[] value: pkg.Write(value); break;
                case ZPackage value: pkg.Write(value); break;
                case ZDOID value: pkg.Write(value); break;
                case UnityEngine.Vector3 value: pkg.Write(value); break;
                case UnityEngine.Quaternion value: pkg.Write(value); break;
                case Vector2i value: pkg.Write(value); break;
                case Vector2s value: pkg.Write(value); break;
                case Enum value:
                    pkg.Write(Convert.ToInt32(value));
                    break;
                case System.Collections.Generic.List<string> value:
                    pkg.Write(value.Count);
                    foreach (string text in value)
                    {
                        pkg.Write(text);
                    }
                    break;
            }
        }
    }
}
