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
        // A build older than the file refuses it and lets it go, so the next open is not told it is in use.
        Assert.Throws<InvalidOperationException>(() => BooksFile.Open(path, "correct horse", BooksFile.SchemaVersion - 1));
        using (BooksFile.Open(path, "correct horse")) { }
    }
}
