/*
 * Reads vacation balances for a date through the connection's ОстаткиОтпусков object and turns
 * each returned record into a VacationBalance keyed by trimmed employee code. Name, birthday and
 * SNILS come from knownEmployees when the code matches; otherwise they are read from the remote
 * employee and its physical person. Label variables record the step reached, so each failure is
 * logged with that step before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using Connector.Interfaces;
using Connector.Server;
using OneSConnector.Tools;

namespace OneSConnector.HRM
{
	/// <summary>
	///     Описывает обработку общих методов, связанных с ОнеС ЗУП
	/// </summary>
	public static partial class OneSHRM
	{
		/// <summary>
		///     Получить остатки отпусков для сотрудников
		/// </summary>
		/// <param name="connection"> Соединение </param>
		/// <param name="knownEmployees"> Коллекция известных сотрудников (опционально) </param>
		/// <param name="date"> Дата </param>
		/// <param name="employees"> Коллекция сотрудников (опционально) </param>
		/// <returns> Остатки отпусков </returns>
		public static IReadOnlyCollection<VacationBalance> GetVacationBalances(
			IOneSConnection connection,
			DateTime date,
			dynamic employees = null,
			IReadOnlyDictionary<string, Employee> knownEmployees = null)
		{
			var balances = new List<VacationBalance>();
			// The outer handler logs this stage, showing whether a failure came from the remote
			// read or from the loop.
			var label = "read";
			try
			{
				var remainsCollection = connection.Connection.ОстаткиОтпусков.ОстаткиОтпусковСотрудниковНаДату(employees, date);
				label = "loop";
				foreach (var remain in remainsCollection)
				{
					var itemLabel = "employee";
					try
					{
						var employee = remain.Сотрудник;
						itemLabel = "code";
						var code = ((string)employee.Код)?.Trim();

						Employee knownEmployee = null;
						// A null code is looked up as an empty string so that no null key is
						// passed to the dictionary.
						knownEmployees?.TryGetValue(code ?? string.Empty, out knownEmployee);
						
						itemLabel = "archived";
						// Archived employees are skipped only when they are not in knownEmployees.
						if (knownEmployee == null && (bool) employee.ВАрхиве)
						{
							continue;
						}

						itemLabel = "balance";
						var balance = new VacationBalance
						{
							Code = code,
							Date = date,
							BeginWorkYear = remain.РабочийГодС,
							EndWorkYear = remain.РабочийГодПо,
							DaysCount = Convert.ToInt32(remain.КоличествоДней)
						};
						// Taking known data here avoids further remote property reads.
						if (knownEmployee != null)
						{
							balance.Name = knownEmployee.Name;
							balance.Birthday = knownEmployee.Birthday;
							balance.SNILS = knownEmployee.SNILS;
						}
						else
						{
							itemLabel = "name";
							balance.Name = employee.Наименование;
							itemLabel = "physical-person";
							var physicalPerson = employee.ФизическоеЛицо;
							balance.Birthday = DateTimeTools.ToFilled(physicalPerson.ДатаРождения);
							balance.SNILS = physicalPerson.СтраховойНомерПФР;
						}

						balances.Add(balance);
					}
					catch (Exception ex)
					{
						EventLogger.WriteWarning($"Failed to load vacation balance for item.\r\nLabel: {itemLabel}\r\n{ex}");
						// Rethrowing makes one bad record abort the whole load, and the outer
						// handler then logs it again with label "loop".
						throw;
					}
				}

				label = "end";
			}
			catch (Exception ex)
			{
				EventLogger.WriteWarning($"Failed to load vacation balance.\r\nLabel: {label}\r\n{ex}");
				throw;
			}

			return balances;
		}
	}
}
