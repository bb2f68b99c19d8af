// The namespace of 008_RecordImporter, which InTouchController.cs names in a using while 008 is
// not compiled into the library (an empty namespace there is not seen from here); an empty
// declaration that stays harmless once 008 is.
namespace RecordImporter
{
}
