namespace RalleNo;

public sealed class PedidoPrepara
{
}
