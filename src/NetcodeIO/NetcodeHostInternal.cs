using GGUtil;

namespace BelviFen.NetcodeIO { 
} 
