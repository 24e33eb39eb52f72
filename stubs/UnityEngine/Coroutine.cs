// The engine's plain stand-in: coroutines and the things they yield (YieldInstruction, WaitForSeconds, WaitUntil, CustomYieldInstruction, ...).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        private readonly IEnumerator _first;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitingFor;
        private double _resumeTime;
        internal WaitPhase _phase = WaitPhase.Update;
        internal bool _finished;
        private int _lastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _first = routine;
            _stack.Push(routine);
        }

        internal bool StartedWith(IEnumerator routine) => ReferenceEquals(_first, routine);

        internal bool IsFinished => _finished;

        internal void Stop()
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
            _stack.Clear();
            _owner?._coroutines.Remove(this);
        }

        internal bool OwnerGone => ReferenceEquals(_owner, null) ? false : (_owner._destroyed || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy);

        internal bool IsReady(WaitPhase phase)
        {
            if (_finished || _phase != phase)
            {
                return false;
            }
            if (phase == WaitPhase.Update && _lastStepFrame == Time.frameCount)
            {
                return false;
            }
            switch (_waitingFor)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.timeAsDouble >= _resumeTime - 0.000001d;
                case Coroutine other:
                    return other._finished;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return true;
            }
        }

        internal void Step()
        {
            _lastStepFrame = Time.frameCount;
            while (!_finished)
            {
                if (OwnerGone)
                {
                    Stop();
                    return;
                }
                if (_stack.Count == 0)
                {
                    Stop();
                    return;
                }
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, _owner);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                _waitingFor = null;
                _phase = WaitPhase.Update;
                switch (yielded)
                {
                    case null:
                        return;
                    case WaitForSeconds seconds:
                        _waitingFor = seconds;
                        _resumeTime = Time.timeAsDouble + seconds.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        _phase = WaitPhase.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        _phase = WaitPhase.FixedUpdate;
                        return;
                    case Coroutine other:
                        if (other._finished)
                        {
                            continue;
                        }
                        _waitingFor = other;
                        return;
                    case AsyncOperation operation:
                        if (operation.isDone)
                        {
                            continue;
                        }
                        _waitingFor = operation;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }

    internal enum WaitPhase
    {
        Update,
        FixedUpdate,
        EndOfFrame
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _waitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_waitUntilTime < 0f)
                {
                    _waitUntilTime = Time.realtimeSinceStartup + waitTime;
                }
                bool waiting = Time.realtimeSinceStartup < _waitUntilTime;
                if (!waiting)
                {
                    _waitUntilTime = -1f;
                }
                return waiting;
            }
        }

        public override void Reset()
        {
            _waitUntilTime = -1f;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;

        /// <summary>
        /// Operations here start out done, with progress 1, unlike Unity's loading operations,
        /// which finish over later frames.
        /// </summary>
        public bool isDone { get; internal set; } = true;

        public float progress { get; internal set; } = 1f;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    _completed += value;
                }
            }
            remove => _completed -= value;
        }

        internal void Complete()
        {
            isDone = true;
            progress = 1f;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}
