namespace GardeLia.Tests;

public class BooksFileTests
{
    [Fact]
    public void CreatedBooksReopenWithTheirPassphraseAndRefuseAnother()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "office" + BooksFile.Extension);
        using (var books = BooksFile.Create(path, "correct horse"))
            Assert.Equal(BooksFile.SchemaVersion, books.ReadSchemaVersion());
        using (var again = BooksFile.Open(path, "correct horse"))
            Assert.Equal(BooksFile.SchemaVersion, again.ReadSchemaVersion());
        Assert.ThrowsAny<Exception>(() => BooksFile.Open(path, "wrong horse"));
    }
}
