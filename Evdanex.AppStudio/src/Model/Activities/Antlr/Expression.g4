/*
 * The expression language of activities, calculated properties and conditions: the expression
 * part of C# cut down to what Expression.ExpressionVisitor evaluates.
 *
 * The visitor reads the tree by position (GetChild/ChildCount, operators by GetText) and by the
 * labels pe, args and null_cond, so the shape of each rule is part of its contract:
 * - an operator level is "operand (operator operand)*", children alternate operand/operator;
 * - conditional_expression has 5 children (cond ? a : b), null_coalescing_expression 3 (a ?? b);
 * - unary_expression is 2 children (operator, operand) or a cast "( type ) operand" of 4;
 * - block is "{ expression }" (3 children) or a bare expression;
 * - member_access and bracket_expression start with the '?' token null_cond when null-conditional.
 *
 * root does not end in EOF: the parser stops where the expression ends, and the length it read
 * (RootContext.Stop) tells the caller where. StringInterpolation parses "{expression} text" that
 * way, and Expression.Validate rejects text left over.
 *
 * The parser is generated with visitor support (its contexts' Accept calls IExpressionVisitor);
 * the visitor files compiled are the committed IExpressionVisitor.cs and ExpressionBaseVisitor.cs.
 */
grammar Expression;

root
	: block
	;

block
	: OPEN_BRACE expression CLOSE_BRACE
	| expression
	;

argument_list
	: argument (COMMA argument)*
	;

argument
	: expression
	;

expression
	: assignment
	| non_assignment_expression
	;

non_assignment_expression
	: identifier LAMBDA expression
	| conditional_expression
	;

assignment
	: unary_expression assignment_operator expression
	;

assignment_operator
	: ASSIGNMENT | OP_ADD_ASSIGNMENT | OP_SUB_ASSIGNMENT | OP_MULT_ASSIGNMENT | OP_DIV_ASSIGNMENT
	| OP_MOD_ASSIGNMENT | OP_AND_ASSIGNMENT | OP_OR_ASSIGNMENT | OP_XOR_ASSIGNMENT | OP_COALESCING_ASSIGNMENT
	;

conditional_expression
	: null_coalescing_expression (INTERR expression COLON expression)?
	;

null_coalescing_expression
	: conditional_or_expression (OP_COALESCING null_coalescing_expression)?
	;

conditional_or_expression
	: conditional_and_expression (OP_OR conditional_and_expression)*
	;

conditional_and_expression
	: inclusive_or_expression (OP_AND inclusive_or_expression)*
	;

inclusive_or_expression
	: exclusive_or_expression (BITWISE_OR exclusive_or_expression)*
	;

exclusive_or_expression
	: and_expression (CARET and_expression)*
	;

and_expression
	: equality_expression (AMP equality_expression)*
	;

equality_expression
	: relational_expression ((OP_EQ | OP_NE) relational_expression)*
	;

relational_expression
	: shift_expression ((LT | GT | OP_LE | OP_GE) shift_expression)*
	;

// The evaluator has no shift operators; the level is kept so the rule chain follows C#.
shift_expression
	: additive_expression
	;

additive_expression
	: multiplicative_expression ((PLUS | MINUS) multiplicative_expression)*
	;

multiplicative_expression
	: unary_expression ((STAR | DIV | PERCENT) unary_expression)*
	;

unary_expression
	: primary_expression
	| PLUS unary_expression
	| MINUS unary_expression
	| BANG unary_expression
	| OPEN_PARENS type CLOSE_PARENS unary_expression
	;

// Without a start (pe is null) the chain applies to the default data item "di": ['Name'], .Name
primary_expression
	: pe=primary_expression_start (member_access | method_invocation | bracket_expression)*
	| (member_access | bracket_expression) (member_access | method_invocation | bracket_expression)*
	;

primary_expression_start
	: literal								#literalExpression
	| identifier							#simpleNameExpression
	| OPEN_PARENS expression CLOSE_PARENS	#parenthesisExpressions
	;

member_access
	: null_cond=INTERR? DOT identifier
	;

bracket_expression
	: null_cond=INTERR? OPEN_BRACKET indexer_argument (COMMA indexer_argument)* CLOSE_BRACKET
	;

indexer_argument
	: expression
	;

type
	: INT | LONG | DECIMAL | DOUBLE
	;

method_invocation
	: OPEN_PARENS args=argument_list? CLOSE_PARENS
	;

identifier
	: IDENTIFIER
	| QUOTED_IDENTIFIER
	;

literal
	: TRUE
	| FALSE
	| NULL
	| NUMBER
	| STRING
	;

// Lexer

TRUE: 'true';
FALSE: 'false';
NULL: 'null';
INT: 'int';
LONG: 'long';
DECIMAL: 'decimal';
DOUBLE: 'double';

// Digits with an optional fraction and an optional type suffix: d double, m decimal, i int, l long.
// Without a suffix a fraction makes a decimal, an integer an int or, past its range, a long.
NUMBER
	: [0-9]+ ('.' [0-9]+)? [dDmMiIlL]?
	;

// '...' or "..." with the escapes \t \r \n \\ and \ before the quote (Expression.ParseText).
STRING
	: '\'' (~['\\] | '\\' .)* '\''
	| '"' (~["\\] | '\\' .)* '"'
	;

// `...`: a name that is not a plain identifier (Expression.EscapeIdentifier).
QUOTED_IDENTIFIER
	: '`' (~[`\\] | '\\' .)* '`'
	;

// A letter or '_' then letters, digits or '_', in any script (\w as in Expression.RegexIdPattern).
IDENTIFIER
	: IdentifierStart IdentifierPart*
	;

fragment IdentifierStart
	: [a-zA-Z_\u00AA\u00B5\u00BA\u00C0-\u00D6\u00D8-\u00F6\u00F8-\u1FFF\u2C00-\u2DFF\u3040-\uD7FF\uF900-\uFDFF\uFE70-\uFEFF\uFF21-\uFF3A\uFF41-\uFF5A\uFF66-\uFFDC]
	;

fragment IdentifierPart
	: IdentifierStart
	| [0-9\u203F\u2040\uFF10-\uFF19]
	;

OPEN_BRACE: '{';
CLOSE_BRACE: '}';
OPEN_BRACKET: '[';
CLOSE_BRACKET: ']';
OPEN_PARENS: '(';
CLOSE_PARENS: ')';
DOT: '.';
COMMA: ',';
COLON: ':';
PLUS: '+';
MINUS: '-';
STAR: '*';
DIV: '/';
PERCENT: '%';
AMP: '&';
BITWISE_OR: '|';
CARET: '^';
BANG: '!';
ASSIGNMENT: '=';
LT: '<';
GT: '>';
INTERR: '?';
OP_COALESCING: '??';
OP_AND: '&&';
OP_OR: '||';
OP_EQ: '==';
OP_NE: '!=';
OP_LE: '<=';
OP_GE: '>=';
LAMBDA: '=>';
OP_ADD_ASSIGNMENT: '+=';
OP_SUB_ASSIGNMENT: '-=';
OP_MULT_ASSIGNMENT: '*=';
OP_DIV_ASSIGNMENT: '/=';
OP_MOD_ASSIGNMENT: '%=';
OP_AND_ASSIGNMENT: '&=';
OP_OR_ASSIGNMENT: '|=';
OP_XOR_ASSIGNMENT: '^=';
OP_COALESCING_ASSIGNMENT: '??=';

WHITESPACES
	: [ \t\r\n\u000B\u000C\u00A0]+ -> channel(HIDDEN)
	;

// Any other character is a token of its own, so the lexer never fails: inside an expression the
// parser reports it, after the end of an expression (text following "{...}") it is not read.
UNKNOWN_CHAR
	: .
	;
