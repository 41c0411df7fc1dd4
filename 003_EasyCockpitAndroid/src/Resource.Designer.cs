/***
 * This file is generated; changes may be lost if it is regenerated. (sha1sum: 5706bb78eeac1474ada88eeb48684ec8d8242533)
 * See README.md
*/
using _Microsoft.Android.Resource.Designer;

namespace EasyCockpitAndroid
{
  public partial class Resource : ResourceConstant
  {
    public Resource() : base() { }
  }
}
