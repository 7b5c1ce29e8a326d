namespace ZenneLia.Communicators.IPointLineV1.Request;

public class SyncEmployeeRequest
{
    public List<EmployeeToAdd>? Employees { get; set; }
}

/// <summary>
/// Unlike EmployeeUser, Code and Password are strings and Admin is a non-nullable bool, so Admin
/// always has a value and defaults to false.
/// </summary>
public class EmployeeToAdd
{
    public string? Pis { get; set; }

    public string? Name { get; set; }
    /// <summary>
    /// Crachá (opcional).
    /// </summary>
    public string? Bars { get; set; }

    /// <summary>
    /// Código de identificação do funcionario(opcional).
    /// </summary>
    public string? Code { get; set; }
    
    /// <summary>
    /// Senha do funcionário(opcional).
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Define se um funcionario tem acesso as funções administrativas.
    /// </summary>
    public bool Admin { get; set; }
}
