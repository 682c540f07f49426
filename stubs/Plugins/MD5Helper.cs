// Stand-in for the MD5Helper plug-in's MD5 base class, which src/MD5Helper derives from (plain; no member of it is called).
namespace MD5Helper {
	public class MD5 { }
}
