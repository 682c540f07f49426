/*
 * Declares MD5CryptoServiceProvider as an empty subclass of MD5.
 */
namespace MD5Helper
{
    public class MD5CryptoServiceProvider : MD5  
    {
    }
}
