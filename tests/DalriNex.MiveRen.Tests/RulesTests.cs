/*
 * Tests the validation, token, paging and ordering helpers directly, without a host. Validation is
 * checked first through ModelValidator on a whole user model, which reports one "Member: message"
 * line for each broken member, then through the single attributes and its ValidateX helpers.
 * CheckToken is round-tripped through Base64 and tested for expiry. Paged is run on an in-memory
 * sequence to show how it rewrites the Pagination it is given. ApplyOrderBy is run with
 * UsersManager's order map to show which key and direction give which order.
 */
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using ModelValidator = DalriNex.MiveRen.JobCode.Dependancies.ModelValidator.ModelValidator;
using UserCreate = DalriNex.MiveRen.JobCode.Models.Users.User.Create;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// The rules that the jobs rest on: validation, check tokens, paging and ordering.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// A model that passes validation; each test takes a fresh copy and breaks only the fields it
    /// checks.
    /// </summary>
    private static UserCreate ValidUser() => new UserCreate
    {
        Identifier = "jdoe",
        Email = "j.doe@example.com",
        FirstName = "John",
        LastName = "Doe",
        Password = "Secret1!",
        CanLogIn = true
    };

    [Fact]
    public void ModelValidator_reports_each_annotated_member()
    {
        var validator = new ModelValidator();
        Assert.Empty(validator.Validate(ValidUser()));

        var noPassword = ValidUser();
        noPassword.Password = null;
        // A null password still passes, so the password rule applies only when one is given.
        Assert.Empty(validator.Validate(noPassword));

        // Four fields are broken and four errors are expected, one per member, so a member yields
        // at most one message here.
        var bad = ValidUser();
        bad.Identifier = "j doe";
        bad.Email = "j.doe@example";
        bad.Password = "secret1!";
        bad.FirstName = null;
        var errors = validator.Validate(bad).ToList();
        Assert.Equal(4, errors.Count);
        Assert.Contains(errors, e => e.StartsWith("Identifier:"));
        Assert.Contains(errors, e => e == "Email: Invalid email address");
        Assert.Contains(errors, e => e == "Password: Invalid password");
        Assert.Contains(errors, e => e.StartsWith("FirstName:"));
    }

    [Fact]
    public void Evo_attributes_and_validator_checks()
    {
        // The email attribute accepts null but rejects an empty string and an address with a
        // leading space.
        var email = new System.ComponentModel.DataAnnotations.EvoEmailAddressAttribute();
        Assert.True(email.IsValid(null));
        Assert.True(email.IsValid("a.b@example.com"));
        Assert.False(email.IsValid(" a.b@example.com"));
        Assert.False(email.IsValid(""));

        // With false, the identifier attribute rejects dots and null; the parameterless one
        // accepts even a space and a "!".
        var identifier = new System.ComponentModel.DataAnnotations.EvoIdentifierAttribute(false);
        Assert.True(identifier.IsValid("john_doe-1"));
        Assert.False(identifier.IsValid("john.doe"));
        Assert.False(identifier.IsValid(null));
        Assert.True(new System.ComponentModel.DataAnnotations.EvoIdentifierAttribute().IsValid("john doe!"));

        // With minUppperCase set to 2, "AbcD1!xy" has two capitals and passes, while "Abcd1!xy"
        // has one and fails.
        var password = new System.ComponentModel.DataAnnotations.EvoPasswordAttribute(minUppperCase: 2);
        Assert.True(password.IsValid("AbcD1!xy"));
        Assert.False(password.IsValid("Abcd1!xy"));
        Assert.False(password.IsValid(null));

        var validator = new ModelValidator();
        // Under the default rules "Abcdef12", which has no symbol, fails, and the four-character
        // "Ab1!" fails.
        Assert.True(validator.ValidatePassword("Abcdef1!"));
        Assert.False(validator.ValidatePassword("Abcdef12"));
        Assert.False(validator.ValidatePassword("Ab1!"));
        // With these five limits an all-lowercase eight-letter string passes.
        Assert.True(validator.ValidatePassword("abcdefgh", 8, 0, 1, 0, 0));
        Assert.False(validator.ValidateIdentifier(null));
        Assert.False(validator.ValidateEmail("nobody"));
    }

    [Fact]
    public void CheckToken_round_trips_and_expires()
    {
        // The token is built with 15; 0 and -5 below give tokens that are not valid.
        var token = new CheckToken(15);
        var copy = CheckToken.FromBase64(token.ToBase64());
        Assert.Equal(token.Id, copy.Id);
        // The parsed ValidUntil is converted to UTC before comparing, and the test expects it to
        // equal the original.
        Assert.Equal(token.ValidUntil, copy.ValidUntil.ToUniversalTime());
        Assert.True(CheckToken.IsValid(token.ToBase64()));

        Assert.False(CheckToken.IsValid(new CheckToken(0).ToBase64()));
        Assert.False(CheckToken.IsValid(new CheckToken(-5).ToBase64()));
        // Input that is not Base64 throws FormatException instead of returning false.
        Assert.Throws<FormatException>(() => CheckToken.IsValid("not base64!"));
    }

    [Fact]
    public void Paged_counts_pages_and_meta()
    {
        var rows = Enumerable.Range(1, 51).AsQueryable();

        // Page 3 of size 25 over 51 rows holds only row 51, so Paged rewrites PageSize to 1, the
        // rows returned, and PageCount is ceil(51/25) = 3.
        var pagination = new Pagination(3, 25);
        Assert.Equal([51], rows.Paged(ref pagination).ToList());
        Assert.Equal((51, 1, 3), (pagination.Total, pagination.PageSize, pagination.PageCount));
        // The meta entries come in this order, with their values as strings.
        Assert.Equal(
            [("Page", "3"), ("Page-Size", "1"), ("Page-Count", "3"), ("Total", "51")],
            pagination.GenerateMetaInfos().Select(m => (m.Key, m.Value)));
        Assert.Equal("51", pagination.GenerateDictionary()["Total"]);

        // Page 0 is served as page 1, so the first 25 rows come back.
        pagination = new Pagination(0, 25);
        Assert.Equal(Enumerable.Range(1, 25), rows.Paged(ref pagination));
        Assert.Equal(1, pagination.Page);

        // With a null Pagination, Paged creates one that covers every row: 51 rows, PageSize 51,
        // one page.
        pagination = null;
        Assert.Equal(51, rows.Paged(ref pagination).Count());
        Assert.Equal((51, 51, 1), (pagination.Total, pagination.PageSize, pagination.PageCount));
    }

    [Fact]
    public void ApplyOrderBy_follows_the_Then_chain_in_one_direction()
    {
        var users = new[]
        {
            new User { FirstName = "Bob", LastName = "Zed", Email = "c@x" },
            new User { FirstName = "Ann", LastName = "Young", Email = "b@x" },
            new User { FirstName = "Bob", LastName = "Adams", Email = "a@x" },
        }.AsQueryable();
        string Names(IQueryable<User> q) => string.Join(",", q.Select(u => u.FirstName + " " + u.LastName));

        // "FullName" with no direction sorts ascending by first name, then by last name.
        Assert.Equal("Ann Young,Bob Adams,Bob Zed", Names(users.ApplyOrderBy(UsersManager.FetchAllUsers_OrderBy, "FullName", null)));
        // "desc" reverses both keys of the chain, so the two Bobs come out Zed before Adams.
        Assert.Equal("Bob Zed,Bob Adams,Ann Young", Names(users.ApplyOrderBy(UsersManager.FetchAllUsers_OrderBy, "username", "desc")));
        // The test expects the descending order here, so the capitalised "ASC" is not read as
        // ascending, while the lower-case key still matches.
        Assert.Equal("Bob Zed,Bob Adams,Ann Young", Names(users.ApplyOrderBy(UsersManager.FetchAllUsers_OrderBy, "fullname", "ASC")));
        Assert.Equal("Bob Adams,Ann Young,Bob Zed", Names(users.ApplyOrderBy(UsersManager.FetchAllUsers_OrderBy, "email", "asc")));
        // An unknown key leaves the source order.
        Assert.Equal("Bob Zed,Ann Young,Bob Adams", Names(users.ApplyOrderBy(UsersManager.FetchAllUsers_OrderBy, "unknown", "asc")));
    }
}
