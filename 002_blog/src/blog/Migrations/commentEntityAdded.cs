/*
 * Creates the BlogComments table, linked to BlogPosts by a nullable foreign key column; Down
 * removes the table again.
 */
namespace Blog.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class commentEntityAdded : DbMigration
    {
        public override void Up()
        {
            // Both Guid columns are required, but BlogPost_BlogPostId is nullable, so a comment
            // row may have no post; that column is indexed for lookups by post.
            CreateTable(
                "dbo.BlogComments",
                c => new
                    {
                        BlogCommentId = c.Guid(nullable: false),
                        Name = c.String(),
                        Comment = c.String(),
                        DatePosted = c.DateTime(nullable: false),
                        BlogPost_BlogPostId = c.Guid(),
                    })
                .PrimaryKey(t => t.BlogCommentId)
                .ForeignKey("dbo.BlogPosts", t => t.BlogPost_BlogPostId)
                .Index(t => t.BlogPost_BlogPostId);
            
        }
        
        public override void Down()
        {
            // The foreign key and then the index are removed before the table itself is dropped.
            DropForeignKey("dbo.BlogComments", "BlogPost_BlogPostId", "dbo.BlogPosts");
            DropIndex("dbo.BlogComments", new[] { "BlogPost_BlogPostId" });
            DropTable("dbo.BlogComments");
        }
    }
}
