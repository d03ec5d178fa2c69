/*
 * A number of leave days for one user and year, with its stored id.
 */
namespace Oblatix.ManicTime.Shared.LeaveOfAbsence;

public record AnnualLeaveData(int UserId, int Year, decimal Days);

public record AnnualLeave(int Id, AnnualLeaveData LeaveData);
