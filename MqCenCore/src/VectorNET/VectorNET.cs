// 008's JAMFProvider names these namespaces in using lines and uses nothing from them.
namespace VectorNET
{
}

namespace VectorNET.Classesv3
{
}
