/*
 * Reads, writes and deletes table rows through an IDAL picked per call by ChooseDAL, which accepts
 * the same four DBMS kinds and throws for any other. Rows coming back from the DAL and rows about
 * to be written must pass CheckValuesIntegrity, or the call throws with the reported reason;
 * deletes skip that check. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Enums;
using DynORM.DAL;
using DynORM.ValueObjects;
using DynORM.Interfaces;
using DynORM.DAL.Interfaces;

namespace DynORM.Mappers
{
    public static class RowMapper
    {
        #region Public methods

        public static IDAL ChooseDAL(DBMSTypes rdbmsKind)
        {
            IDAL result = null;
            
            if (rdbmsKind == DBMSTypes.MSSQL)
                result = new DAL_MSSQL();
            else if (rdbmsKind == DBMSTypes.PostgreSQL)
                result = new DAL_PostgreSQL();
            else if (rdbmsKind == DBMSTypes.MySQL)
                result = new DAL_MySQL();
            else if (rdbmsKind == DBMSTypes.Oracle)
                result = new DAL_Oracle();
            else
                throw new Exception("RDBMS type is not supported.");

            return result;
        }

        /// <summary>
        /// Returns null when the DAL finds no row for the key, so a missing row is not treated as
        /// an error.
        /// </summary>
        public static IRow RowRead(
            string connectionString, DBMSTypes rdbmsKind, IPrimaryKey pk)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            IRow row = dal.SelectRow(connectionString, pk);

            if (row == null)
                return null;

            CheckIntegrityResult integrityCheckResult = row.CheckValuesIntegrity();
            if (!integrityCheckResult.Result)
                throw new Exception(integrityCheckResult.Reason);

            return row;
        }

        /// <summary>
        /// A null result from the DAL is passed through as null; otherwise every row is checked
        /// before the same enumerable is returned, and one bad row fails the whole read.
        /// </summary>
        public static IEnumerable<IRow> RowsRead(
            string connectionString, DBMSTypes rdbmsKind, string tableName)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            IEnumerable<IRow> rowsEnum = dal.SelectRows(connectionString, tableName);

            if (rowsEnum == null)
                return null;

            foreach (IRow row in rowsEnum)
            {
                CheckIntegrityResult integrityCheckResult = row.CheckValuesIntegrity();
                if (!integrityCheckResult.Result)
                    throw new Exception(integrityCheckResult.Reason);
            }

            return rowsEnum;
        }

        /// <summary>
        /// Same as the unfiltered overload, with the predicate handed to the DAL unchanged.
        /// </summary>
        public static IEnumerable<IRow> RowsRead(string connectionString, DBMSTypes rdbmsKind,
            string tableName, IEnumerable<IORMComparison> predicate)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            IEnumerable<IRow> rowsEnum = dal.SelectRows(connectionString, tableName, predicate);

            if (rowsEnum == null)
                return null;

            foreach (IRow row in rowsEnum)
            {
                CheckIntegrityResult integrityCheckResult = row.CheckValuesIntegrity();
                if (!integrityCheckResult.Result)
                    throw new Exception(integrityCheckResult.Reason);
            }

            return rowsEnum;
        }

        /// <summary>
        /// Upsert: the row's first primary key relation decides between insert and update. First
        /// throws InvalidOperationException if the row has no primary key relation, which happens
        /// after validation but before SelectRow is called.
        /// </summary>
        public static void RowWrite(
            string connectionString, DBMSTypes rdbmsKind, IRow row)
        {
            CheckIntegrityResult integrityCheckResult = row.CheckValuesIntegrity();
            if (!integrityCheckResult.Result)
                throw new Exception(integrityCheckResult.Reason);

            IDAL dal = ChooseDAL(rdbmsKind);

            IPrimaryKey pk = (IPrimaryKey)row.Relations.First(r => r.RelationType == RelationType.PrimaryKey);
            if (dal.SelectRow(connectionString, pk) == null)
                dal.AddRow(connectionString, row);
            else
                dal.UpdateRow(connectionString, row);
        }

        /// <summary>
        /// Deletes the row as given, with no integrity check.
        /// </summary>
        public static void RowDelete(string connectionString, DBMSTypes rdbmsKind, IRow row)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            dal.DeleteRow(connectionString, row);
        }

        public static void RowDelete(string connectionString, DBMSTypes rdbmsKind, IPrimaryKey pk)
        {
            IDAL dal = ChooseDAL(rdbmsKind);

            dal.DeleteRow(connectionString, pk);
        }

        #endregion
    }
}
