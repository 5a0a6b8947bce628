// Part of the stand-in for MySql.Data.Entity (the EF6 provider for MySQL, which no registry
// serves): MySQL text for EF's query, insert, update and delete command trees. Each relational
// node is one SELECT; a node joins its input's SELECT where that keeps the meaning, else it
// reads the input as a derived table. MariaDB keeps no order inside a derived table, so a sort
// travels up as hidden columns and the outermost SELECT carries the ORDER BY.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MySql.Data.Entity
{
    /// <summary>
    /// Generate turns each command tree into MySQL text: a query goes through Relational and Node,
    /// which build one Rel per relational node and use Input either to extend the input's SELECT or
    /// to read it as a derived table, while each scalar part goes through Scalar. Variable names
    /// resolve through the scopes stack, whose entries map a binding variable to its flattened
    /// column paths and their SQL, searched from the newest entry down. The alias counter (t0, t1…)
    /// and the parameter list Constants (gp0, gp1…) only grow and are never reset, so Constants
    /// holds each value named by the text it returned.
    /// </summary>
    internal class SqlGenerator
    {
        /// <summary>
        /// One SELECT: the SQL of each output column in the scope of From, and the clauses.
        /// </summary>
        private class Rel
        {
            public string From;
            public string Where;
            public string GroupBy;
            public string Limit;
            public string Offset;
            public bool Distinct;
            public bool Joined;
            public List<string> Paths = new List<string>();
            public List<string> Exprs = new List<string>();
            public List<KeyValuePair<string, bool>> Order;

            public bool Plain { get { return !Distinct && GroupBy == null && Limit == null && Offset == null; } }

            public Rel Copy()
            {
                var copy = (Rel)MemberwiseClone();
                copy.Paths = new List<string>(Paths);
                copy.Exprs = new List<string>(Exprs);
                return copy;
            }

            public string Sql(bool hiddenOrder)
            {
                var sql = new StringBuilder("SELECT ");
                if (Distinct) sql.Append("DISTINCT ");
                var columns = Exprs.Select((e, i) => e + " AS c" + i).ToList();
                if (hiddenOrder && Order != null && !Distinct)
                {
                    columns.AddRange(Order.Select((o, i) => o.Key + " AS o" + i));
                }
                sql.Append(columns.Count == 0 ? "1 AS c0" : string.Join(", ", columns));
                if (From != null) sql.Append(" FROM ").Append(From);
                if (Where != null) sql.Append(" WHERE ").Append(Where);
                if (GroupBy != null && GroupBy.Length > 0) sql.Append(" GROUP BY ").Append(GroupBy);
                if (Order != null && !Distinct) sql.Append(" ORDER BY ").Append(string.Join(", ", Order.Select(o => o.Key + (o.Value ? " DESC" : " ASC"))));
                if (Limit != null || Offset != null) sql.Append(" LIMIT ").Append(Offset ?? "0").Append(", ").Append(Limit ?? "18446744073709551615");
                return sql.ToString();
            }
        }

        private class Binding
        {
            public List<string> Paths;
            public List<string> Exprs;
        }

        private readonly bool inline;
        private readonly List<Dictionary<string, Binding>> scopes = new List<Dictionary<string, Binding>>();
        private int aliases;
        public readonly List<KeyValuePair<string, object>> Constants = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// With inline, constants are written into the text (for migration statements, which
        /// carry no parameters); else each string, date, GUID or binary constant is a parameter.
        /// </summary>
        public SqlGenerator(bool inline)
        {
            this.inline = inline;
        }

        public static string Quote(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        public string Generate(DbCommandTree tree)
        {
            if (tree is DbQueryCommandTree)
            {
                return Relational(((DbQueryCommandTree)tree).Query).Sql(false);
            }
            if (tree is DbInsertCommandTree)
            {
                var insert = (DbInsertCommandTree)tree;
                var table = Target(insert.Target);
                var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
                var sql = "INSERT INTO " + table + " (" + string.Join(", ", clauses.Select(c => Scalar(c.Property))) + ") VALUES (" + string.Join(", ", clauses.Select(c => Scalar(c.Value))) + ")";
                if (insert.Returning != null)
                {
                    var set = clauses.Select(c => ((DbPropertyExpression)c.Property).Property.Name).ToList();
                    var keys = insert.Target.VariableType.EdmType is EntityType ? ((EntityType)insert.Target.VariableType.EdmType).KeyMembers.ToList() : new List<EdmMember>();
                    var where = keys.Select(k => Quote(k.Name) + " = " + (set.Contains(k.Name) ? Scalar(clauses.First(c => ((DbPropertyExpression)c.Property).Property.Name == k.Name).Value) : "LAST_INSERT_ID()"));
                    sql += ";\nSELECT " + Returning(insert.Returning) + " FROM " + table + " WHERE ROW_COUNT() > 0 AND " + string.Join(" AND ", where);
                }
                return sql;
            }
            if (tree is DbUpdateCommandTree)
            {
                var update = (DbUpdateCommandTree)tree;
                var table = Target(update.Target);
                var clauses = update.SetClauses.Cast<DbSetClause>().ToList();
                var predicate = Scalar(update.Predicate);
                var sets = clauses.Count == 0 ? "`" + ((EntityType)update.Target.VariableType.EdmType).KeyMembers[0].Name + "` = `" + ((EntityType)update.Target.VariableType.EdmType).KeyMembers[0].Name + "`" : string.Join(", ", clauses.Select(c => Scalar(c.Property) + " = " + Scalar(c.Value)));
                var sql = "UPDATE " + table + " SET " + sets + " WHERE " + predicate;
                if (update.Returning != null)
                {
                    sql += ";\nSELECT " + Returning(update.Returning) + " FROM " + table + " WHERE ROW_COUNT() > 0 AND " + predicate;
                }
                return sql;
            }
            if (tree is DbDeleteCommandTree)
            {
                var delete = (DbDeleteCommandTree)tree;
                var table = Target(delete.Target);
                return "DELETE FROM " + table + " WHERE " + Scalar(delete.Predicate);
            }
            throw new NotSupportedException(tree.GetType().Name);
        }

        /// <summary>
        /// The table of a modification; its columns are bound by their own names.
        /// </summary>
        private string Target(DbExpressionBinding target)
        {
            var set = ((DbScanExpression)target.Expression).Target;
            var paths = Flatten(target.VariableType.EdmType);
            scopes.Add(new Dictionary<string, Binding> { { target.VariableName, new Binding { Paths = paths, Exprs = paths.Select(Quote).ToList() } } });
            return Quote(TableName(set));
        }

        private string Returning(DbExpression returning)
        {
            var row = (DbNewInstanceExpression)returning;
            var properties = ((RowType)row.ResultType.EdmType).Properties;
            return string.Join(", ", row.Arguments.Select((a, i) => Scalar(a) + " AS " + Quote(properties[i].Name)));
        }

        private static string TableName(EntitySetBase set)
        {
            MetadataProperty table;
            if (set.MetadataProperties.TryGetValue("Table", false, out table) && table.Value is string && !string.IsNullOrEmpty((string)table.Value))
            {
                return (string)table.Value;
            }
            return set.Name;
        }

        /// <summary>
        /// The column paths of a type: one per primitive member, nested rows joined by dots.
        /// </summary>
        private static List<string> Flatten(EdmType type)
        {
            var paths = new List<string>();
            Flatten(type, "", paths);
            return paths;
        }

        private static void Flatten(EdmType type, string prefix, List<string> paths)
        {
            var structural = type as StructuralType;
            if (structural == null)
            {
                paths.Add(prefix);
                return;
            }
            foreach (var member in structural.Members.Where(m => m is EdmProperty))
            {
                Flatten(member.TypeUsage.EdmType, Join(prefix, member.Name), paths);
            }
        }

        private static string Join(string prefix, string name)
        {
            return prefix.Length == 0 ? name : prefix + "." + name;
        }

        private string NewAlias()
        {
            return "t" + aliases++;
        }

        private static EdmType ElementType(DbExpression e)
        {
            return ((CollectionType)e.ResultType.EdmType).TypeUsage.EdmType;
        }

        // ---- relational nodes ----

        private Rel Relational(DbExpression e)
        {
            var rel = Node(e);
            // Columns are positional: the names are those of the node's own type.
            var paths = Flatten(ElementType(e));
            if (paths.Count == rel.Paths.Count)
            {
                rel.Paths = paths;
            }
            return rel;
        }

        private Rel Node(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Scan:
                    {
                        var alias = NewAlias();
                        var paths = Flatten(ElementType(e));
                        return new Rel { From = Quote(TableName(((DbScanExpression)e).Target)) + " AS " + alias, Paths = paths, Exprs = paths.Select(p => alias + "." + Quote(p)).ToList() };
                    }
                case DbExpressionKind.Filter:
                    {
                        var filter = (DbFilterExpression)e;
                        var input = Input(filter.Input.Expression, r => r.Plain);
                        var predicate = InScope(filter.Input.VariableName, input, () => Scalar(filter.Predicate));
                        input.Where = input.Where == null ? predicate : "(" + input.Where + ") AND (" + predicate + ")";
                        return input;
                    }
                case DbExpressionKind.Project:
                    {
                        var project = (DbProjectExpression)e;
                        var input = Input(project.Input.Expression, r => !r.Distinct);
                        var columns = InScope(project.Input.VariableName, input, () => Columns(project.Projection));
                        input.Paths = columns.Select(c => c.Key).ToList();
                        input.Exprs = columns.Select(c => c.Value).ToList();
                        return input;
                    }
                case DbExpressionKind.Sort:
                    {
                        var sort = (DbSortExpression)e;
                        var input = Input(sort.Input.Expression, r => r.Plain);
                        input.Order = InScope(sort.Input.VariableName, input, () => sort.SortOrder.Select(k => new KeyValuePair<string, bool>(Scalar(k.Expression), !k.Ascending)).ToList());
                        return input;
                    }
                case DbExpressionKind.Skip:
                    {
                        var skip = (DbSkipExpression)e;
                        var input = Input(skip.Input.Expression, r => r.Plain);
                        input.Order = InScope(skip.Input.VariableName, input, () => skip.SortOrder.Select(k => new KeyValuePair<string, bool>(Scalar(k.Expression), !k.Ascending)).ToList());
                        input.Offset = Scalar(skip.Count);
                        return input;
                    }
                case DbExpressionKind.Limit:
                    {
                        var limit = (DbLimitExpression)e;
                        var input = Input(limit.Argument, r => !r.Distinct && r.GroupBy == null && r.Limit == null);
                        input.Limit = Scalar(limit.Limit);
                        return input;
                    }
                case DbExpressionKind.Distinct:
                    {
                        var input = Input(((DbDistinctExpression)e).Argument, r => r.Plain);
                        input.Distinct = true;
                        input.Order = null;
                        return input;
                    }
                case DbExpressionKind.GroupBy:
                    {
                        var group = (DbGroupByExpression)e;
                        var input = Input(group.Input.Expression, r => r.Plain);
                        input.Order = null;
                        var binding = new Binding { Paths = input.Paths, Exprs = input.Exprs };
                        scopes.Add(new Dictionary<string, Binding> { { group.Input.VariableName, binding }, { group.Input.GroupVariableName, binding } });
                        var keys = group.Keys.Select(Scalar).ToList();
                        var aggregates = group.Aggregates.Select(Aggregate).ToList();
                        scopes.RemoveAt(scopes.Count - 1);
                        input.Paths = Flatten(ElementType(e));
                        input.Exprs = keys.Concat(aggregates).ToList();
                        input.GroupBy = string.Join(", ", keys);
                        return input;
                    }
                case DbExpressionKind.UnionAll:
                case DbExpressionKind.Intersect:
                case DbExpressionKind.Except:
                    {
                        var binary = (DbBinaryExpression)e;
                        var op = e.ExpressionKind == DbExpressionKind.UnionAll ? " UNION ALL " : e.ExpressionKind == DbExpressionKind.Intersect ? " INTERSECT " : " EXCEPT ";
                        var left = Relational(binary.Left);
                        var right = Relational(binary.Right);
                        if (left.Limit == null) left.Order = null;
                        if (right.Limit == null) right.Order = null;
                        return Derived("(" + left.Sql(false) + ")" + op + "(" + right.Sql(false) + ")", left.Paths);
                    }
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.CrossJoin:
                    return Join(e);
                case DbExpressionKind.CrossApply:
                case DbExpressionKind.OuterApply:
                    return Apply((DbApplyExpression)e);
                case DbExpressionKind.NewInstance:
                    {
                        var rows = ((DbNewInstanceExpression)e).Arguments.Select(a => Columns(a)).ToList();
                        var paths = Flatten(ElementType(e));
                        var sql = rows.Count == 0
                            ? "SELECT " + string.Join(", ", paths.Select((p, i) => "NULL AS c" + i)) + " FROM DUAL WHERE 1 = 0"
                            : string.Join(" UNION ALL ", rows.Select(r => "SELECT " + string.Join(", ", r.Select((c, i) => c.Value + " AS c" + i))));
                        return Derived(sql, paths);
                    }
                default:
                    throw new NotSupportedException("Relational expression " + e.ExpressionKind);
            }
        }

        /// <summary>
        /// The input of a node: its own SELECT when keep says the node may add to it, else that
        /// SELECT read as a derived table.
        /// </summary>
        private Rel Input(DbExpression e, Func<Rel, bool> keep)
        {
            var rel = Relational(e);
            return keep(rel) ? rel.Copy() : Derived(rel.Sql(true), rel.Paths, rel.Order);
        }

        private Rel Derived(string sql, List<string> paths, List<KeyValuePair<string, bool>> order = null)
        {
            var alias = NewAlias();
            return new Rel
            {
                From = "(" + sql + ") AS " + alias,
                Paths = paths,
                Exprs = paths.Select((p, i) => alias + ".c" + i).ToList(),
                Order = order == null ? null : order.Select((o, i) => new KeyValuePair<string, bool>(alias + ".o" + i, o.Value)).ToList()
            };
        }

        private T InScope<T>(string variable, Rel input, Func<T> body)
        {
            scopes.Add(new Dictionary<string, Binding> { { variable, new Binding { Paths = input.Paths, Exprs = input.Exprs } } });
            try
            {
                return body();
            }
            finally
            {
                scopes.RemoveAt(scopes.Count - 1);
            }
        }

        private Rel Join(DbExpression e)
        {
            var inputs = e is DbJoinExpression
                ? new List<DbExpressionBinding> { ((DbJoinExpression)e).Left, ((DbJoinExpression)e).Right }
                : ((DbCrossJoinExpression)e).Inputs.ToList();
            var result = new Rel { Joined = true };
            var scope = new Dictionary<string, Binding>();
            var onRight = new List<string>();
            for (var i = 0; i < inputs.Count; i++)
            {
                var rel = Relational(inputs[i].Expression);
                // The first input may itself be a join; later ones join as one table.
                if (!rel.Plain || (i > 0 && rel.Joined))
                {
                    rel = Derived(rel.Sql(false), rel.Paths);
                }
                if (i == 0)
                {
                    result.From = rel.From;
                    result.Where = rel.Where;
                }
                else
                {
                    var kind = e.ExpressionKind == DbExpressionKind.LeftOuterJoin ? " LEFT OUTER JOIN " : e.ExpressionKind == DbExpressionKind.InnerJoin ? " INNER JOIN " : " CROSS JOIN ";
                    result.From += kind + rel.From;
                    if (rel.Where != null) onRight.Add(rel.Where);
                }
                scope[inputs[i].VariableName] = new Binding { Paths = rel.Paths, Exprs = rel.Exprs };
                result.Paths.AddRange(rel.Paths.Select(p => Join(inputs[i].VariableName, p)));
                result.Exprs.AddRange(rel.Exprs);
            }
            if (e is DbJoinExpression)
            {
                scopes.Add(scope);
                onRight.Insert(0, Scalar(((DbJoinExpression)e).JoinCondition));
                scopes.RemoveAt(scopes.Count - 1);
                result.From += " ON " + string.Join(" AND ", onRight.Select(c => "(" + c + ")"));
            }
            else if (onRight.Count > 0)
            {
                result.Where = string.Join(" AND ", (result.Where == null ? onRight : onRight.Concat(new[] { result.Where })).Select(c => "(" + c + ")"));
            }
            return result;
        }

        /// <summary>
        /// MariaDB has no LATERAL: an apply whose right side gives at most one row (an aggregate
        /// with no keys, or a limit of one) becomes one correlated subquery per right column.
        /// </summary>
        private Rel Apply(DbApplyExpression e)
        {
            var left = Relational(e.Input.Expression);
            if (!left.Plain)
            {
                left = Derived(left.Sql(false), left.Paths);
            }
            var right = InScope(e.Input.VariableName, left, () => Relational(e.Apply.Expression));
            var single = (right.GroupBy == "" && right.Limit == null && !right.Distinct) || (right.Limit == "1" && right.GroupBy == null);
            if (!single)
            {
                throw new NotSupportedException("APPLY with a right side of several rows");
            }
            var result = left.Copy();
            result.Order = null;
            for (var i = 0; i < right.Paths.Count; i++)
            {
                var column = right.Copy();
                column.Exprs = new List<string> { right.Exprs[i] };
                result.Paths.Add(Join(e.Apply.VariableName, right.Paths[i]));
                result.Exprs.Add("(" + column.Sql(false) + ")");
            }
            if (e.ExpressionKind == DbExpressionKind.CrossApply && right.GroupBy != "")
            {
                var exists = right.Copy();
                result.Where = (result.Where == null ? "" : "(" + result.Where + ") AND ") + "EXISTS (" + exists.Sql(false) + ")";
            }
            return result;
        }

        // ---- scalar expressions ----

        /// <summary>
        /// The columns of a value: one for a primitive, one per flattened member for a row.
        /// </summary>
        private List<KeyValuePair<string, string>> Columns(DbExpression e)
        {
            if (!(e.ResultType.EdmType is StructuralType))
            {
                return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", Scalar(e)) };
            }
            if (e.ExpressionKind == DbExpressionKind.NewInstance)
            {
                var row = (DbNewInstanceExpression)e;
                var members = ((StructuralType)e.ResultType.EdmType).Members.Where(m => m is EdmProperty).ToList();
                return row.Arguments.SelectMany((a, i) => Columns(a).Select(c => new KeyValuePair<string, string>(Join(members[i].Name, c.Key), c.Value))).ToList();
            }
            if (e.ExpressionKind == DbExpressionKind.Null)
            {
                return Flatten(e.ResultType.EdmType).Select(p => new KeyValuePair<string, string>(p, "NULL")).ToList();
            }
            Binding binding;
            var path = Path(e, out binding);
            return binding.Paths.Select((p, i) => new { p, i })
                .Where(x => path.Length == 0 || x.p == path || x.p.StartsWith(path + ".", StringComparison.Ordinal))
                .Select(x => new KeyValuePair<string, string>(path.Length == 0 ? x.p : x.p.Substring(Math.Min(x.p.Length, path.Length + 1)), binding.Exprs[x.i]))
                .ToList();
        }

        private string Path(DbExpression e, out Binding binding)
        {
            if (e.ExpressionKind == DbExpressionKind.VariableReference)
            {
                var name = ((DbVariableReferenceExpression)e).VariableName;
                for (var i = scopes.Count - 1; i >= 0; i--)
                {
                    if (scopes[i].TryGetValue(name, out binding)) return "";
                }
                throw new InvalidOperationException("Unknown variable " + name);
            }
            if (e.ExpressionKind == DbExpressionKind.Property)
            {
                var property = (DbPropertyExpression)e;
                return Join(Path(property.Instance, out binding), property.Property.Name);
            }
            throw new NotSupportedException("Member access on " + e.ExpressionKind);
        }

        private string Scalar(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Constant:
                    return Constant(((DbConstantExpression)e).Value);
                case DbExpressionKind.Null:
                    return "NULL";
                case DbExpressionKind.ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case DbExpressionKind.Property:
                case DbExpressionKind.VariableReference:
                    {
                        Binding binding;
                        var path = Path(e, out binding);
                        var index = binding.Paths.IndexOf(path);
                        if (index < 0) throw new InvalidOperationException("Unknown column " + path);
                        return binding.Exprs[index];
                    }
                case DbExpressionKind.Equals: return Binary(e, " = ");
                case DbExpressionKind.NotEquals: return Binary(e, " <> ");
                case DbExpressionKind.LessThan: return Binary(e, " < ");
                case DbExpressionKind.LessThanOrEquals: return Binary(e, " <= ");
                case DbExpressionKind.GreaterThan: return Binary(e, " > ");
                case DbExpressionKind.GreaterThanOrEquals: return Binary(e, " >= ");
                case DbExpressionKind.And: return Binary(e, " AND ");
                case DbExpressionKind.Or: return Binary(e, " OR ");
                case DbExpressionKind.Plus: return Binary(e, " + ");
                case DbExpressionKind.Minus: return Binary(e, " - ");
                case DbExpressionKind.Multiply: return Binary(e, " * ");
                case DbExpressionKind.Divide: return Binary(e, " / ");
                case DbExpressionKind.Modulo: return Binary(e, " % ");
                case DbExpressionKind.UnaryMinus: return "(-" + Scalar(((DbUnaryExpression)e).Argument) + ")";
                case DbExpressionKind.Not: return "(NOT " + Scalar(((DbNotExpression)e).Argument) + ")";
                case DbExpressionKind.IsNull: return "(" + Scalar(((DbIsNullExpression)e).Argument) + " IS NULL)";
                case DbExpressionKind.Like:
                    {
                        var like = (DbLikeExpression)e;
                        return "(" + Scalar(like.Argument) + " LIKE " + Scalar(like.Pattern) + (like.Escape.ExpressionKind == DbExpressionKind.Null ? "" : " ESCAPE " + Scalar(like.Escape)) + ")";
                    }
                case DbExpressionKind.Case:
                    {
                        var c = (DbCaseExpression)e;
                        return "(CASE" + string.Concat(c.When.Select((w, i) => " WHEN " + Scalar(w) + " THEN " + Scalar(c.Then[i]))) + " ELSE " + Scalar(c.Else) + " END)";
                    }
                case DbExpressionKind.Cast:
                    return Cast(((DbCastExpression)e).Argument, e.ResultType);
                case DbExpressionKind.In:
                    {
                        var inExpression = (DbInExpression)e;
                        return inExpression.List.Count == 0 ? "(1 = 0)" : "(" + Scalar(inExpression.Item) + " IN (" + string.Join(", ", inExpression.List.Select(Scalar)) + "))";
                    }
                case DbExpressionKind.IsEmpty:
                    return "(NOT EXISTS (" + Relational(((DbIsEmptyExpression)e).Argument).Sql(false) + "))";
                case DbExpressionKind.Element:
                    {
                        var rel = Relational(((DbElementExpression)e).Argument);
                        rel.Order = rel.Limit == null ? null : rel.Order;
                        if (rel.Exprs.Count > 1) rel.Exprs = rel.Exprs.Take(1).ToList();
                        return "(" + rel.Sql(false) + ")";
                    }
                case DbExpressionKind.Function:
                    return Function((DbFunctionExpression)e);
                default:
                    throw new NotSupportedException("Scalar expression " + e.ExpressionKind);
            }
        }

        private string Binary(DbExpression e, string op)
        {
            var binary = (DbBinaryExpression)e;
            return "(" + Scalar(binary.Left) + op + Scalar(binary.Right) + ")";
        }

        private string Cast(DbExpression argument, TypeUsage type)
        {
            var value = Scalar(argument);
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return value;
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64: return "CAST(" + value + " AS SIGNED)";
                case PrimitiveTypeKind.Decimal: return "CAST(" + value + " AS DECIMAL(65, 30))";
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double: return "(" + value + " + 0E0)";
                case PrimitiveTypeKind.DateTime: return "CAST(" + value + " AS DATETIME)";
                case PrimitiveTypeKind.String: return "CAST(" + value + " AS CHAR)";
                default: return value;
            }
        }

        private string Constant(object value)
        {
            if (value == null) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value.GetType().IsEnum) value = Convert.ToInt64(value);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable && !(value is DateTime) && !(value is DateTimeOffset) && !(value is TimeSpan) && !(value is Guid)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            if (inline)
            {
                if (value is byte[]) return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
                if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                return "'" + value.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
            }
            var name = "gp" + Constants.Count;
            Constants.Add(new KeyValuePair<string, object>(name, value));
            return "@" + name;
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = (DbFunctionAggregate)aggregate;
            var name = function.Function.Name.ToUpperInvariant();
            if (name == "BIGCOUNT") name = "COUNT";
            return name + "(" + (function.Distinct ? "DISTINCT " : "") + string.Join(", ", aggregate.Arguments.Select(Scalar)) + ")";
        }

        private string Function(DbFunctionExpression e)
        {
            var args = e.Arguments.Select(Scalar).ToList();
            if (e.Function.NamespaceName != "Edm")
            {
                return e.Function.Name + "(" + string.Join(", ", args) + ")";
            }
            switch (e.Function.Name)
            {
                case "ToLower": return "LOWER(" + args[0] + ")";
                case "ToUpper": return "UPPER(" + args[0] + ")";
                case "Trim": return "TRIM(" + args[0] + ")";
                case "LTrim": return "LTRIM(" + args[0] + ")";
                case "RTrim": return "RTRIM(" + args[0] + ")";
                case "Length": return "CHAR_LENGTH(" + args[0] + ")";
                case "Concat": return "CONCAT(" + args[0] + ", " + args[1] + ")";
                case "Substring": return "SUBSTRING(" + args[0] + ", " + args[1] + ", " + args[2] + ")";
                case "IndexOf": return "LOCATE(" + args[0] + ", " + args[1] + ")";
                case "Contains": return "(LOCATE(" + args[1] + ", " + args[0] + ") > 0)";
                case "StartsWith": return "(LEFT(" + args[0] + ", CHAR_LENGTH(" + args[1] + ")) = " + args[1] + ")";
                case "EndsWith": return "(RIGHT(" + args[0] + ", CHAR_LENGTH(" + args[1] + ")) = " + args[1] + ")";
                case "Left": return "LEFT(" + args[0] + ", " + args[1] + ")";
                case "Right": return "RIGHT(" + args[0] + ", " + args[1] + ")";
                case "Replace": return "REPLACE(" + args[0] + ", " + args[1] + ", " + args[2] + ")";
                case "Reverse": return "REVERSE(" + args[0] + ")";
                case "CurrentDateTime": return "NOW()";
                case "CurrentUtcDateTime": return "UTC_TIMESTAMP()";
                case "TruncateTime": return "DATE(" + args[0] + ")";
                case "Year":
                case "Month":
                case "Day":
                case "Hour":
                case "Minute":
                case "Second": return e.Function.Name.ToUpperInvariant() + "(" + args[0] + ")";
                case "AddYears":
                case "AddMonths":
                case "AddDays":
                case "AddHours":
                case "AddMinutes":
                case "AddSeconds": return "DATE_ADD(" + args[0] + ", INTERVAL " + args[1] + " " + e.Function.Name.Substring(3, e.Function.Name.Length - 4).ToUpperInvariant() + ")";
                case "DiffDays":
                case "DiffHours":
                case "DiffMinutes":
                case "DiffSeconds": return "TIMESTAMPDIFF(" + e.Function.Name.Substring(4, e.Function.Name.Length - 5).ToUpperInvariant() + ", " + args[0] + ", " + args[1] + ")";
                case "Abs": return "ABS(" + args[0] + ")";
                case "Ceiling": return "CEILING(" + args[0] + ")";
                case "Floor": return "FLOOR(" + args[0] + ")";
                case "Round": return "ROUND(" + string.Join(", ", args) + ")";
                case "Power": return "POW(" + args[0] + ", " + args[1] + ")";
                default:
                    throw new NotSupportedException("Function Edm." + e.Function.Name);
            }
        }
    }
}
