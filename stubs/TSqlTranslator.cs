// SQL Server stand-in: turns the project's T-SQL into SQLite SQL with SQL Server's meaning.
// Microsoft.SqlServer.TransactSql.ScriptDom parses it (SQL that SQL Server rejects throws);
// the tokens are then rewritten where SQLite reads them otherwise. Dates are kept as text,
// 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm:ss', so that they compare as they do on SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal static class TSqlTranslator
    {
        private const string ObjectIdSql = "(SELECT name FROM sqlite_master WHERE type IN ('table', 'view') AND name = ";
        private const string SysColumnsSql = "(SELECT m.name AS id, p.name COLLATE NOCASE AS name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";

        /// <summary>
        /// The SQLite text of a T-SQL batch: its statements, each ended by a semicolon.
        /// </summary>
        public static string Translate(string tsql)
        {
            TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(tsql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw new DataException(string.Format("Line {0}: {1}", errors[0].Line, errors[0].Message));

            var rewriter = new Rewriter(script.ScriptTokenStream);
            script.Accept(rewriter);
            rewriter.RebuildUpdates();

            StringBuilder sqlite = new StringBuilder();
            foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
                foreach (TSqlStatement statement in batch.Statements)
                    sqlite.Append(rewriter.Render(statement.FirstTokenIndex, statement.LastTokenIndex)).AppendLine(";");
            return sqlite.ToString();
        }

        private class Rewriter : TSqlFragmentVisitor
        {
            private readonly IList<TSqlParserToken> tokens;
            private readonly string[] text, before, after;
            private readonly List<UpdateSpecification> updates = new List<UpdateSpecification>();

            public Rewriter(IList<TSqlParserToken> tokens)
            {
                this.tokens = tokens;
                text = new string[tokens.Count];
                before = new string[tokens.Count];
                after = new string[tokens.Count];
                for (int i = 0; i < tokens.Count; i++)
                    text[i] = Token(tokens[i]);
            }

            // [name] and #name become "name"; @Name matches without regard to case; N'' is ''.
            private static string Token(TSqlParserToken token)
            {
                switch (token.TokenType)
                {
                    case TSqlTokenType.QuotedIdentifier:
                        return Quote(token.Text.Substring(1, token.Text.Length - 2));
                    case TSqlTokenType.Identifier:
                        if (token.Text.StartsWith("#")) return Quote(token.Text);
                        return token.Text.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) ? "IFNULL" : token.Text;
                    case TSqlTokenType.Variable:
                        return token.Text.ToLowerInvariant();
                    case TSqlTokenType.UnicodeStringLiteral:
                        return token.Text.Substring(1);
                    default:
                        return token.Text;
                }
            }

            private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

            public string Render(int first, int last)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = first; i <= last; i++)
                    sb.Append(before[i]).Append(text[i]).Append(after[i]);
                return sb.ToString();
            }

            private void Replace(TSqlFragment fragment, string replacement)
            {
                for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
                    text[i] = before[i] = after[i] = "";
                text[fragment.FirstTokenIndex] = replacement;
            }

            private void Wrap(TSqlFragment fragment, string prefix, string suffix)
            {
                before[fragment.FirstTokenIndex] += prefix;
                after[fragment.LastTokenIndex] = suffix + after[fragment.LastTokenIndex];
            }

            // WITH: SQLite needs RECURSIVE for a CTE that reads itself, and takes it for any CTE.
            public override void ExplicitVisit(WithCtesAndXmlNamespaces node)
            {
                text[node.FirstTokenIndex] = "WITH RECURSIVE";
                base.ExplicitVisit(node);
            }

            // SELECT ... INTO #t ...: CREATE TEMP TABLE "#t" AS SELECT ...
            public override void ExplicitVisit(SelectStatement node)
            {
                if (node.Into != null)
                {
                    string name = node.Into.BaseIdentifier.Value;
                    before[node.FirstTokenIndex] += (name.StartsWith("#") ? "CREATE TEMP TABLE " : "CREATE TABLE ") + Quote(name) + " AS ";
                    int into = node.Into.FirstTokenIndex - 1;
                    while (tokens[into].TokenType != TSqlTokenType.Into) into--;
                    for (int i = into; i <= node.Into.LastTokenIndex; i++)
                        text[i] = "";
                }
                base.ExplicitVisit(node);
            }

            // CREATE TABLE #t: a temp table; character columns compare without regard to case.
            public override void ExplicitVisit(CreateTableStatement node)
            {
                if (node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#"))
                    after[node.FirstTokenIndex] += " TEMP";
                foreach (ColumnDefinition column in node.Definition.ColumnDefinitions)
                {
                    // SQLite's NOCASE folds only ASCII letters, so other letters still compare by
                    // case here, unlike under a case-insensitive SQL Server collation.
                    if (column.DataType is SqlDataTypeReference type && IsCharacter(type.SqlDataTypeOption))
                        Replace(column.DataType, "TEXT COLLATE NOCASE");
                }
                base.ExplicitVisit(node);
            }

            private static bool IsCharacter(SqlDataTypeOption option)
            {
                return option == SqlDataTypeOption.Char || option == SqlDataTypeOption.VarChar || option == SqlDataTypeOption.NChar
                    || option == SqlDataTypeOption.NVarChar || option == SqlDataTypeOption.Text || option == SqlDataTypeOption.NText;
            }

            // SQL Server names indexes per table, SQLite per database: the table joins the name.
            public override void ExplicitVisit(CreateIndexStatement node)
            {
                text[node.Name.FirstTokenIndex] = Quote(node.Name.Value + "_" + node.OnName.BaseIdentifier.Value);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(NamedTableReference node)
            {
                if (node.SchemaObject.BaseIdentifier.Value.Equals("syscolumns", StringComparison.OrdinalIgnoreCase))
                    text[node.SchemaObject.FirstTokenIndex] = SysColumnsSql;
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(FunctionCall node)
            {
                string name = node.FunctionName.Value.ToUpperInvariant();
                if (name == "OBJECT_ID")
                {
                    // Here OBJECT_ID gives the matching table or view name, or null, rather than
                    // SQL Server's integer object id.
                    text[node.FunctionName.FirstTokenIndex] = ObjectIdSql;
                    after[node.LastTokenIndex] = " COLLATE NOCASE)" + after[node.LastTokenIndex];
                }
                else if (name == "DATEPART")
                {
                    // DatePart(year|month, d) is a number: CAST(strftime('%Y'|'%m', d) AS INTEGER)
                    string part = node.Parameters[0] is IdentifierLiteral literal ? literal.Value.ToLowerInvariant() : "";
                    // Any other date part throws here, whereas SQL Server also accepts day,
                    // quarter, week, hour and the rest.
                    if (part != "year" && part != "month")
                        throw new NotSupportedException("DatePart(" + part + ") is not supported by the stand-in.");
                    text[node.FunctionName.FirstTokenIndex] = "CAST(strftime";
                    Replace(node.Parameters[0], part == "year" ? "'%Y'" : "'%m'");
                    after[node.LastTokenIndex] = " AS INTEGER)" + after[node.LastTokenIndex];
                }
                base.ExplicitVisit(node);
            }

            // A number compared with a string: SQL Server converts the string to a number.
            public override void ExplicitVisit(BooleanComparisonExpression node)
            {
                if (IsDatePart(node.FirstExpression) && !IsDatePart(node.SecondExpression))
                    Wrap(node.SecondExpression, "CAST(", " AS INTEGER)");
                else if (IsDatePart(node.SecondExpression) && !IsDatePart(node.FirstExpression))
                    Wrap(node.FirstExpression, "CAST(", " AS INTEGER)");
                base.ExplicitVisit(node);
            }

            private static bool IsDatePart(ScalarExpression expression)
            {
                return expression is FunctionCall call && call.FunctionName.Value.Equals("DATEPART", StringComparison.OrdinalIgnoreCase);
            }

            // '%' + @p + '%': + joins strings with ||.
            public override void ExplicitVisit(BinaryExpression node)
            {
                // Only a + with a string literal on one side becomes ||, whether the literal is
                // direct, inside parentheses or inside another such +. A + between two string
                // columns or variables stays numeric addition in SQLite, while SQL Server joins
                // them.
                if (node.BinaryExpressionType == BinaryExpressionType.Add && (IsString(node.FirstExpression) || IsString(node.SecondExpression)))
                {
                    for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
                        if (tokens[i].TokenType == TSqlTokenType.Plus)
                            text[i] = "||";
                }
                base.ExplicitVisit(node);
            }

            private static bool IsString(ScalarExpression expression)
            {
                return expression is StringLiteral
                    || expression is ParenthesisExpression parenthesis && IsString(parenthesis.Expression)
                    || expression is BinaryExpression binary && binary.BinaryExpressionType == BinaryExpressionType.Add && (IsString(binary.FirstExpression) || IsString(binary.SecondExpression));
            }

            public override void ExplicitVisit(UpdateSpecification node)
            {
                if (node.FromClause != null)
                    updates.Add(node);
                base.ExplicitVisit(node);
            }

            // UPDATE A SET ... FROM T A INNER JOIN X B ON c [WHERE w]
            //   => UPDATE T AS A SET ... FROM X AS B WHERE (c) [AND (w)]
            public void RebuildUpdates()
            {
                foreach (UpdateSpecification update in updates)
                {
                    // Only this one join form is rebuilt. SQL Server also accepts a FROM list,
                    // outer joins or a target that is not the first table, and all of these throw
                    // here.
                    if (update.FromClause.TableReferences.Count != 1 || !(update.FromClause.TableReferences[0] is QualifiedJoin join)
                        || join.QualifiedJoinType != QualifiedJoinType.Inner || !(join.FirstTableReference is NamedTableReference target))
                        throw new NotSupportedException("UPDATE ... FROM is supported as FROM T A INNER JOIN X B ON ...");

                    StringBuilder sb = new StringBuilder("UPDATE ");
                    sb.Append(Render(target.SchemaObject.FirstTokenIndex, target.SchemaObject.LastTokenIndex));
                    sb.Append(" AS ").Append(Quote(target.Alias.Value));
                    sb.Append(" SET ").Append(Render(update.SetClauses[0].FirstTokenIndex, update.SetClauses.Last().LastTokenIndex));
                    sb.Append(" FROM ").Append(Render(join.SecondTableReference.FirstTokenIndex, join.SecondTableReference.LastTokenIndex));
                    sb.Append(" WHERE (").Append(Render(join.SearchCondition.FirstTokenIndex, join.SearchCondition.LastTokenIndex)).Append(')');
                    if (update.WhereClause != null)
                        sb.Append(" AND (").Append(Render(update.WhereClause.SearchCondition.FirstTokenIndex, update.WhereClause.SearchCondition.LastTokenIndex)).Append(')');
                    Replace(update, sb.ToString());
                }
            }
        }
    }
}
