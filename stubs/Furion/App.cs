// Stand-in for the Furion framework.
namespace Furion;
