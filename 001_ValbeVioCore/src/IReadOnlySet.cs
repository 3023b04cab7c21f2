#if NETFRAMEWORK
namespace System.Collections.Generic;

/// <summary>net48 lacks the read-only set interface of later frameworks.</summary>
public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}
#endif
