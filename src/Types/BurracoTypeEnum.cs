/*
 * Three-way classification whose default zero value is none, followed by sporco and puro.
 */
namespace VelveMex.GameManagement.Types {
    public enum BurracoTypeEnum {
        none = 0,
        sporco = 1,
        puro = 2
    }
}
