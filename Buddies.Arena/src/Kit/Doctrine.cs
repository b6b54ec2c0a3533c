/*
 * Plain record for one doctrine: key, display texts, Hp and En values, and the unlocking mode.
 */
namespace Buddies.Arena.Kit
{
    public sealed class Doctrine
    {
        public string Key;       
        public string Name;        
        public string Desc;        
        public string Short;       
        public double Hp;          
        public int En;             
        public string UnlockMode;   
    }
}
