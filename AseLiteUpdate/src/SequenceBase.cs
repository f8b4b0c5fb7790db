/// <summary>
/// Empty generic base class and marker interfaces declaring no members.
/// </summary>
internal abstract class SequenceBase<T>
{
}

internal interface IResourceScope
{
}

internal interface ISequence<T>
{
}

internal interface IMarker
{
}

internal interface IHasNext
{
}
