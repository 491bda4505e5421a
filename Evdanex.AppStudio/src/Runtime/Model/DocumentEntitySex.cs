/*
 * Two explicitly numbered values, Male 0 and Female 1, so Male is also the default.
 */
namespace Evdanex.AppStudio.Runtime.Model {

    public enum DocumentEntitySex { 
        Male=0,
        Female=1
    }
}
