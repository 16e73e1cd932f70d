/// <summary>
/// Contracts only: IKWeb loads URLs, evaluates script strings and takes focus, while INode gives
/// read-only access to a node's tag, attributes and neighbors.
/// </summary>
public interface IKWeb
{
    bool Visible { get; set; }
    bool MouseOver { get; }
    double DeviceScale { get; }
    bool Ready { get; }

    void LoadURL(string url);
    string Eval(string js);
    void Focus(bool on);
}

public interface INode
{
    string Tag { get; }
    string Id { get; }
    bool HasClass(string c);
    string Attr(string n);
    INode ParentNode { get; }
    INode PrevNode { get; }
    INode NextNode { get; }
    bool State(string s);
}
