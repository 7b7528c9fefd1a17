/*
 * Runs operations against a 1C configuration over connections from the abstract OpenConnection,
 * which derived classes implement. Each public method opens a connection in a using block so it is
 * disposed when the work ends. On success it sets Error to None on a fresh result object, and any
 * exception goes with that result to CatchOneSException. GetContractors reads the contractors
 * catalog into a list, skipping group records, and writes a timed log to the event log;
 * CreateContractor passes the work to AddContractor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connector;
using Connector.Interfaces;
using Connector.Server;
using COMException = System.Runtime.InteropServices.COMException;

namespace OneSConnector
{
  public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
  {
    #region Константы

    private const int MinYear = 2000;
    private const string WithoutVatRateName = "БезНДС";
    private const string VatFreeBuyerOperationCode = "26";
    private const int ElectronicIssuanceCode = 2;
    private const string FacsimileDrawingPrefix = "Факсимиле";

    #endregion

    #region  Открыть подключение к 1С
    /// <summary>
    /// Выполнить открытие соединения с конфигурацией 1С.
    /// </summary>
    /// <param name="connectionString">Строка соединения.</param>
    /// <returns>Установленное соединение.</returns>
    protected abstract IOneSConnection OpenConnection(string connectionString);
    #endregion

    #region  Проверка состояния подключения
    /// <summary>
    /// Выполняет проверку подключения к 1С.
    /// </summary>
    /// <param name="dataFile">Файл с данными 1С.</param>
    /// <returns>Результат проверки.</returns>
    public CheckDataFileResult CheckDataFile(OneSDataFile dataFile)
    {
      var result = new CheckDataFileResult();
      try
      {
        // The connection is opened and disposed at once; the check passes only if opening it
        // throws no exception.
        using (OpenConnection(dataFile)) { result.Error = OneSError.None; }
      }
      catch (Exception ex)
      {
        this.CatchOneSException(ex, result);
      }
      return result;
    }
    #endregion

    #region Поиск НОР
    /// <summary>
    /// Получить список контрагентов.
    /// </summary>
    /// <param name="dataFile">Файл с данными 1С.</param>
    /// <returns>Список контрагентов.</returns>
    public ContractorsResult GetContractors(OneSDataFile dataFile)
    {
      // Each log line is prefixed with the elapsed time, and the lines are gathered and written as
      // one event log entry at the end.
      var stopwatch = System.Diagnostics.Stopwatch.StartNew();
      var log = new System.Text.StringBuilder();
      log.AppendLine(string.Format("{0}: Start loading contractors catalog from 1C:", stopwatch.Elapsed));
      var result = new ContractorsResult();
      try
      {
        log.AppendLine(string.Format("{0}: Open connection...", stopwatch.Elapsed));
        using (var connection = this.OpenConnection(dataFile))
        {
          var contractors = new List<Contractor>();
          log.AppendLine(string.Format("{0}: Start reading contractors catalog...", stopwatch.Elapsed));
          // Выбрать returns a selection that is walked record by record with Следующий.
          var selection = connection.Connection.Справочники.Контрагенты.Выбрать();
          try
          {
            log.AppendLine(string.Format("{0}: Reading first contractor record...", stopwatch.Elapsed));
            var count = 0;
            var emptyCodeCount = 0;
            
            // The result is compared with true, so the loop stops on any other value.
            while (selection.Следующий() == true)
            {
              var code = selection.Код;
              var name = selection.Наименование;
              var inn = selection.ИНН;
              // A contractor with a blank code gets the XML string of its reference's unique
              // identifier as Id, so every returned entry has a non-empty Id; emptyCodeCount
              // counts how often this happened for the log.
              if (string.IsNullOrWhiteSpace(code))
              {
                emptyCodeCount++;
                code = connection.Connection.XMLСтрока(selection.Ссылка.УникальныйИдентификатор());
              }
              
              // Group records are counted but not added, so with 10 records of which 2 are groups,
              // count is 10 and contractors holds 8.
              if (!(selection.ЭтоГруппа == true))
              {
                contractors.Add(new Contractor()
                                {
                                  Id = code,
                                  Name = name,
                                  INN = inn
                                });
              }
              
              // Clears this record's values so none are held into the next iteration.
              code = name = inn = null;
              count++;
            }
            log.AppendLine(string.Format("{0}: {1} contractors enumerated, {2} added to result ({3} with empty code).", stopwatch.Elapsed, count, contractors.Count, emptyCodeCount));
            // Contractors is assigned only after the whole catalog has been read, so an exception
            // during reading leaves it unassigned.
            result.Contractors = contractors.ToArray();
            result.Error = OneSError.None;
          }
          finally
          {
            // Drops the selection reference before the using block disposes the connection.
            selection = null;
          }
          log.AppendLine(string.Format("{0}: Closing connection..", stopwatch.Elapsed));
        }
      }
      catch (Exception ex)
      {
        log.AppendLine(string.Format("{0}: Exception: {1}", stopwatch.Elapsed, ex));
        this.CatchOneSException(ex, result);
      }

      // Reached both after success and after a caught exception, so the log is written in either
      // case.
      log.AppendLine(string.Format("{0}: Contractors catalog loaded.", stopwatch.Elapsed));
      EventLogger.WriteInformation(log.ToString());
      return result;
    }
    #endregion

    #region Создание контрагента

    /// <summary>
    /// Создать контрагента в 1С.
    /// </summary>
    /// <param name="dataFile">Файл с данными 1С.</param>
    /// <param name="contractor">Контрагент.</param>
    /// <returns>Результат с кодом созданного контрагента.</returns>
    public CreateContractorResult CreateContractor(OneSDataFile dataFile, CreateContractorParams contractor)
    {
      var result = new CreateContractorResult();
      try
      {
        using (var connection = this.OpenConnection(dataFile))
        {
          // Error is set to None only after AddContractor has returned the code.
          result.ContractorCode = AddContractor(connection, contractor, false);
          result.Error = OneSError.None;
        }
      }
      catch (Exception ex)
      {
        this.CatchOneSException(ex, result);
      }
      return result;
    }

    #endregion
  }
}
