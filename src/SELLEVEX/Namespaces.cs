// Namespaces that files of the core import and that hold no types of their own.
namespace IMB5.IMB5 { }
namespace App { }
namespace Oroboros.core { }
