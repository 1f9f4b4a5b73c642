namespace Ixtarex.Engine
{
}
