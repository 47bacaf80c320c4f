// Stand-in for the maker's DM2 web server assemblies: the namespaces that the program's files import
// and whose types they don't call. Each is declared empty so that its `using` line compiles.
namespace DataContract { }
namespace DM2WebBusinessCore.Business { }
namespace DM2WebClient { }
namespace DM2WebDBCore.Data { }
namespace DM2WebLib.Request { }
namespace DM2WebLib.Response { }
namespace DMCacheUtil { }
namespace RemoteUpdate.util { }
namespace RemoteUpdateStandard.Util { }
namespace CVDM2WebBusiness { }
namespace DM2ContentIndexingMsg { }
namespace com.pelvevel.biz.container.core { }
namespace com.pelvevel.biz.legacy { }
namespace DM2WebDB.indexserver { }
namespace com.pelvevel.CAF { }
