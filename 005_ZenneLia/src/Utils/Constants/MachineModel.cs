namespace ZenneLia.Utils.Constants;

/// <summary>
/// Classe constante dos modelos de dispositivos dos comandos recebidos do orquestrador
/// </summary>
public class MachineModel
{
    /// <summary>
    /// Indica que o tipo da máquina é "ID Class"
    /// </summary>
    public const string ID_CLASS = "ID_CLASS";
    
    /// <summary>
    /// Indica que o tipo da máquina é "ID Class 671"
    /// </summary>
    public const string ID_CLASS_671 = "ID_CLASS_671";
    
    /// <summary>
    /// Indica que o tipo da máquina é "ID Class Facial"
    /// </summary>
    public const string ID_CLASS_FACIAL = "ID_CLASS_FACIAL";
    
    /// <summary>
    /// Indica que o tipo da máquina é "iD X"
    /// </summary>
    public const string ID_X = "ID_X";
    
    /// <summary>
    /// Modelo "InnerRep"
    /// </summary>
    public const string INNER_REP = "INNER_REP";
    
    /// <summary>
    /// Modelo "InnerRep 671"
    /// </summary>
    public const string INNER_REP_671 = "INNER_REP_671";
    
    /// <summary>
    /// Modelo "InnerRep" para as máquinas em conformidade com a legislação antiga
    /// </summary>
    public const string INNER_REP_LEG = "INNER_REP_LEG";
    
    /// <summary>
    /// Modelo "iPointLine"
    /// </summary>
    public const string I_POINT_LINE = "I_POINT_LINE";
    
    /// <summary>
    /// Modelo "iPointLine" para as máquinas que o serviço de autorização possui problemas
    /// </summary>
    public const string I_POINT_LINE_V2 = "I_POINT_LINE_V2";
}
